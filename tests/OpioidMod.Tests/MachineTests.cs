/*
 * Integration tests in the shared "Mod" collection drive the running game through its own
 * singletons to check the mod's machines end to end: item definitions, the shop, placement, the
 * station screen, cook cycles, save and load, staff, hands-on loading and sound. Helpers put a
 * station on the property grid, fill its ingredient slots, open the shared station screen and
 * press Begin, or run frames with the game clock sped up. Every test builds its own stations and
 * relies on the static placement counter to keep them on separate tiles. Game state a test changes
 * (config values, cash, rank, hotbar, clock speed, volume) is set back in finally blocks, so later
 * tests see the usual state. Log text is collected with ModFixture.Capture and matched against the
 * mod's exact messages.
 */
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Core.Audio;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.UI.Stations;
using MelonLoader;
using OpioidMod.Machines;
using OpioidMod.Machines.Loading;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Grid = Il2CppScheduleOne.Tiles.Grid;
using Input = Il2CppScheduleOne.GameInput;
using Object = UnityEngine.Object;
using Registry = Il2CppScheduleOne.Registry;
using Task = Il2CppScheduleOne.PlayerTasks.Task;

namespace OpioidMod.Tests;

/// <summary>The nine machines: registered, sold, placed, screened, run, staffed, cleared, loaded by hand and heard.</summary>
[Collection("Mod")]
public sealed class MachineTests
{
    /// <summary>
    /// Collection fixture shared by every test in "Mod": it edits the mod's config, names the save
    /// to reload and holds the log captured at start-up.
    /// </summary>
    private readonly ModFixture mod;

    public MachineTests(ModFixture mod) => this.mod = mod;

    /// <summary>
    /// Counts placements across all tests in the class, so each Place call without a tile picks the
    /// next of 18 grid slots.
    /// </summary>
    private static int placed;

    /// <summary>Puts a bought item down on the property's grid as the game does: within sight of the
    /// player, on tiles of its own (four metres apart), or at the tile given.</summary>
    private static ChemistryStation Place(string id, Vector2? tile = null)
    {
        // The slot index gives 6 columns and 3 rows, 8 tiles apart, starting at y = 8; for example
        // the eighth placement has n = 7, so x = 7 % 6 * 8 = 8 and y = 8 + 7 / 6 * 8 = 16.
        int n = placed++ % 18;
        var grid = Object.FindObjectOfType<Grid>();
        // The cast throws unless the item's built object is a ChemistryStation, which the first
        // test checks for every machine; rotation is always 0.
        return (ChemistryStation)Singleton<BuildManager>.Instance.CreateGridItem(
            Registry.GetItem(id).GetDefaultInstance(1), grid, tile ?? new Vector2(n % 6 * 8, 8 + n / 6 * 8), 0);
    }

    /// <summary>
    /// Each tuple fills the ingredient slot at the same index, in order, so more tuples than slots
    /// would throw an index error.
    /// </summary>
    private static ChemistryStation Placed(string id, params (string item, int quantity)[] load)
    {
        var station = Place(id);
        for (int i = 0; i < load.Length; i++)
            station.IngredientSlots[i].SetStoredItem(Registry.GetItem(load[i].item).GetDefaultInstance(load[i].quantity));
        // Two frames let the game and the mod react to the new station and its contents before the
        // caller asserts, for example by attaching the machine's model.
        Loader.RunFrames(2);
        return station;
    }

    /// <summary>
    /// The screen is a single shared instance; each Open replaces the station it shows.
    /// </summary>
    private static ChemistryStationInterface Screen => Singleton<ChemistryStationInterface>.Instance;

    /// <summary>
    /// Opens the station's screen and presses Begin, as the player does; without hands-on loading
    /// the cycle starts straight away.
    /// </summary>
    private void Begin(ChemistryStation station, bool handsOn = false)
    {
        // With HandsOnLoading off, BeginTask starts the cycle at once; with it on, the loading
        // task opens instead.
        mod.Edit("HandsOnLoading", handsOn ? "true" : "false");
        try
        {
            Screen.Open(station);
            Screen.BeginTask();
        }
        finally
        {
            // The setting always goes back to "true", whatever it was before, so the tests treat
            // "true" as its resting value.
            mod.Edit("HandsOnLoading", "true");
        }
    }

    /// <summary>Runs frames with the game clock at the given speed, then sets it back.</summary>
    private static void RunClock(float minutesPerSecond, int frames)
    {
        var clock = NetworkSingleton<TimeManager>.Instance;
        clock.MinutesPerSecond = minutesPerSecond;
        // The finally resets the clock to one game minute per second even if running frames
        // throws.
        try { Loader.RunFrames(frames); }
        finally { clock.MinutesPerSecond = 1f; }
    }

    private static bool HasModel(ChemistryStation station)
        => Machines.Machines.Placed.Any(v => v.Station == station && v.Holder != null && v.Holder.parent == station.transform);

    private static void Press(int framesAfter)
    {
        // One Submit press, followed by enough frames for the step it triggers to play out.
        Input.Press(Input.ButtonCode.Submit);
        Loader.RunFrames(framesAfter);
    }

    [Fact]
    public void EachMachineIsAChemistryStationItemThatSavesAndLoads()
    {
        // For each machine type, the registered definition must match the type's name, description
        // and price, and it must ask for a level exactly when the type has a rank.
        foreach (var type in Machines.Machines.All)
        {
            var item = Registry.GetItem(type.Id) as BuildableItemDefinition;
            Assert.NotNull(item);
            Assert.Equal(type.Name, item.Name);
            Assert.Equal(type.Description, item.Description);
            Assert.Equal(type.Price(), item.BasePurchasePrice);
            Assert.Equal(type.Rank() != null, item.RequiresLevelToPurchase);
            var built = Assert.IsType<ChemistryStation>(item.BuiltItem);
            // The built prefab has to be its own object, so the machine's changes to it leave the
            // stock chemistry station untouched.
            Assert.NotSame(Registry.GetItem("chemistrystation").TryCast<BuildableItemDefinition>().BuiltItem, built);
            // The placement ghost shows the machine's model.
            Assert.Contains(built.GetComponentsInChildren<Transform>(true), t => t.name == "OpioidMod_MachineModel");
        }
        Assert.Equal(S1API.Leveling.Rank.Bagman, Machines.Machines.IndustrialRefinery.Rank()?.Rank);

        // The lab is saved with one agent in its first slot; after the reload, five frames let
        // update loops run so any "Update failed" message lands in the captured log.
        var lab = Placed("opioidmod_industriallab", ("opioidmod_syntheticagent", 1));
        string guid = lab.GUID;
        string log = ModFixture.Capture(() =>
        {
            SaveManager.SaveGame();
            LoadManager.LoadGame(mod.Save);
            Loader.RunFrames(5);
        });
        // The GUID survives the reload, so Single finds the reloaded station; it throws if there
        // is none or more than one.
        var back = Object.FindObjectsOfType<ChemistryStation>().Single(s => s.GUID == guid);
        Assert.Equal("opioidmod_industriallab", back.ItemInstance.ID);
        Assert.Equal("opioidmod_syntheticagent", back.IngredientSlots[0].ItemInstance?.ID);
        Assert.True(HasModel(back));
        Assert.DoesNotContain("Update failed", log);
    }

    [Fact]
    public void OscarsStoreSellsEveryMachineForSaleAtItsPrice()
    {
        var oscar = ShopInterface.AllShops.Single(s => s.ShopName == "Oscar's Store");
        foreach (var type in Machines.Machines.All)
        {
            var listings = oscar.Listings.Where(l => l.Item?.ID == type.Id).ToList();
            // A machine not for sale must have no listing at all; every other machine must have
            // exactly one, at its price.
            if (!type.ForSale)
            {
                Assert.Empty(listings);
                continue;
            }
            var listing = Assert.Single(listings);
            Assert.Equal(type.Price(), listing.Price);
            Assert.Same(oscar, listing.Shop);
            // Exactly one UI row was built for the listing, so the machine shows up in the store's
            // list.
            Assert.Single(oscar.listingUI, row => row.Listing == listing);
            Assert.IsType<ChemistryStation>(((BuildableItemDefinition)listing.Item).BuiltItem);
        }
        // The mod reports each sale listing at start-up; the tablet press at $5000 is the one
        // checked.
        Assert.Contains("Tablet Press is for sale at Oscar's Store ($5000).", mod.StartLog);

        // The player buys a mixer: refused below its rank, then paid for from cash into the hotbar.
        var mixer = oscar.Listings.Single(l => l.Item.ID == Machines.Machines.PharmaMixer.Id);
        var money = NetworkSingleton<MoneyManager>.Instance;
        var levels = NetworkSingleton<LevelManager>.Instance;
        var slots = PlayerSingleton<PlayerInventory>.Instance.hotbarSlots;
        // Cash, rank, XP and each hotbar slot's item and quantity are saved so the finally block
        // can restore them.
        var (cash, rank, xp) = (money.cashBalance, levels.GetFullRank(), levels.XP);
        var held = slots.Select(s => (s, s.ItemInstance, s.Quantity)).ToList();
        try
        {
            // Giving exactly the price plus 100 means a paid purchase leaves a balance of exactly
            // 100, which is checked below.
            money.cashBalance = mixer.Price + 100f;
            levels.SetRank(new FullRank(ERank.Street_Rat, 1));
            // Street Rat 1 is below the mixer's required rank, so Buy refuses even with enough
            // cash.
            Assert.False(oscar.Buy(mixer));
            levels.SetRank(mixer.Item.RequiredRank);
            Assert.True(oscar.Buy(mixer));
            Assert.Equal(100f, money.cashBalance);
            Assert.Contains(slots, s => s.ItemInstance?.Definition is BuildableItemDefinition { BuiltItem: ChemistryStation } d
                                        && d.ID == Machines.Machines.PharmaMixer.Id);
        }
        finally
        {
            money.cashBalance = cash;
            levels.SetRank(rank, xp);
            // Each slot gets its original instance back and then its original quantity; empty
            // slots are stored as null and skip the quantity step.
            foreach (var (slot, item, quantity) in held)
            {
                slot.SetStoredItem(item);
                item?.SetQuantity(quantity);
            }
        }
    }

    [Fact]
    public void APlacedMachineGetsItsModelClipboardNameAndOperator()
    {
        var press = Placed("opioidmod_tabletpress1");
        Assert.True(HasModel(press));
        // The stock station's model stops rendering and its lamp is off, so only the machine's own
        // model shows.
        Assert.True(press.transform.Find("Model").GetComponent<Renderer>().forceRenderingOff);
        Assert.False(press.transform.Find("Lamp").GetComponent<Light>().enabled);
        var config = press.stationConfiguration;
        Assert.Equal("Tablet Press", config.Name.Value);
        // The operator's required type is compared by full name, and for the press it is the
        // game's Packager.
        Assert.Equal(typeof(Packager).FullName, config.AssignedChemist.TypeRequirement.FullName);
        Assert.Equal(new[] { "opioidmod:oxy-press1" }, config.Recipe.Options.Select(r => r.RecipeID));

        // A machine that came up without the grid call (as on joining) gets its model from the sweep.
        var def = (BuildableItemDefinition)Registry.GetItem("opioidmod_pharmamixer");
        // Instantiating the prefab directly skips the grid call; setting ItemInstance lets the
        // mod's sweep work out which machine it is.
        var bare = Object.Instantiate(def.BuiltItem.gameObject).GetComponent<ChemistryStation>();
        bare.ItemInstance = def.GetDefaultInstance(1);
        // 6 * 60 frames give the periodic sweep time to run and log what it fixed.
        string log = ModFixture.Capture(() => Loader.RunFrames(6 * 60));
        Assert.True(HasModel(bare));
        Assert.Contains("Machines: gave 1 machine(s) their model after the fact", log);
        Object.Destroy(bare.gameObject);
        // One frame lets the destroy take effect before the next test runs.
        Loader.RunFrames(1);
    }

    [Fact]
    public void TheStationScreenShowsTheMachinesRecipesTitleAndErrors()
    {
        var finisher = Placed("opioidmod_finishingstation", ("opioidmod_purifyingagent", 1));
        Screen.Open(finisher);
        // Only active entries count, since the screen keeps unused entries hidden; both lists are
        // sorted because order is not part of the check.
        var shown = Screen.recipeEntries.Where(e => e.gameObject.activeSelf).Select(e => e.Recipe.RecipeID).ToList();
        Assert.Equal(Machines.Machines.FinishingStation.RecipeIds.OrderBy(x => x), shown.OrderBy(x => x));
        var title = Screen.transform.Find("Container/Top/Title").GetComponent<Il2CppTMPro.TextMeshProUGUI>();
        Assert.Equal("Pharmaceutical Finishing Station", title.text);
        // The long list scrolls by whole rows: the wheel is taken over.
        Assert.Equal(0f, Screen.GetComponentInChildren<ScrollRect>(true).scrollSensitivity);

        // A finished batch still in the output stops the next one.
        finisher.IngredientSlots[1].SetStoredItem(Registry.GetItem("opioidmod:morphine").GetDefaultInstance(5));
        finisher.OutputSlot.SetStoredItem(Registry.GetItem("opioidmod:heroin").GetDefaultInstance(1));
        Screen.Open(finisher);
        Assert.Equal("opioidmod:purify-morphine", Screen.selectedRecipe.Recipe.RecipeID);
        Assert.Equal("Take the finished batch out of the output slot first.", Screen.ErrorLabel.text);
        Assert.False(Screen.BeginButton.interactable);

        // Packaged product can't go in as it is.
        ((ProductItemInstance)finisher.IngredientSlots[1].ItemInstance).SetPackaging((Il2CppScheduleOne.Packaging.PackagingDefinition)Registry.GetItem("baggie"));
        // UpdateUI reworks the error label from the slots' current state without reopening the
        // screen.
        Screen.UpdateUI();
        Assert.Equal("Unpackage the Morphine first.", Screen.ErrorLabel.text);

        // A stock station must list none of the mod's recipes, and the same title label goes back
        // to the game's own name.
        var stock = Placed("chemistrystation");
        Screen.Open(stock);
        Assert.DoesNotContain(Screen.recipeEntries, e => e.gameObject.activeSelf && e.Recipe.RecipeID.StartsWith("opioidmod:"));
        Assert.Equal("Chemistry Station", title.text);
        Screen.Close();
    }

    [Fact]
    public void ACycleTakesTheIngredientsRunsItsMinutesAndLandsInTheOutput()
    {
        // Four oxycodone and one acetaminophen make one Percocet cycle of 90 game minutes.
        var combo = Placed("opioidmod_combinationmachine", ("opioidmod:oxycodone", 4), ("opioidmod_acetaminophen", 1));
        string log = ModFixture.Capture(() => Begin(combo));
        Assert.Contains("Combination Formulation Machine started Percocet (Standard quality, 90 min).", log);
        Assert.Equal("opioidmod:percocet-combination", combo.CurrentCookOperation.RecipeID);
        // Starting takes every ingredient out of its slot and closes the screen.
        Assert.All(combo.IngredientSlots, s => Assert.Null(s.ItemInstance));
        Assert.False(Screen.IsOpen);

        // At 100 game minutes per second, 80 frames are enough for the 90-minute cycle to finish
        // and put Percocet in the output.
        log = ModFixture.Capture(() => RunClock(100f, 80));
        Assert.Null(combo.CurrentCookOperation);
        Assert.Equal("opioidmod:percocet", combo.OutputSlot.ItemInstance?.ID);
        Assert.Contains(ProductManager.DiscoveredProducts, p => p.ID == "opioidmod:percocet");
        Assert.Contains("Discovered Percocet.", log);

        // A cycle that comes in by its recipe id alone (the network copy) gets its recipe back.
        var mixer = Placed("opioidmod_pharmamixer");
        // The copy carries only the recipe id, with its recipe object unset, as an operation
        // arriving over the network would.
        var copy = new ChemistryCookOperation("opioidmod:blend-mixer", EQuality.Standard, Color.white, 1f, 0);
        // The station's RPC handler is called directly, with no connection and false for its last
        // flag, so only the mod's hook can fill in the recipe.
        log = ModFixture.Capture(() => mixer.RpcLogic___SetCookOperation_1024887225(null, copy, false));
        Assert.NotNull(copy.recipe);
        Assert.Contains("Gave a Tablet Formulation cycle its recipe (opioidmod:blend-mixer)", log);

        // Drugs go into a machine's slot only where one of its recipes uses them.
        var morphine = Registry.GetItem("opioidmod:morphine").GetDefaultInstance(5);
        // The refinery has a recipe that uses morphine, so its first slot accepts it; the mixer
        // and the stock station have none.
        Assert.True(Placed("opioidmod_industrialrefinery").IngredientSlots[0].DoesItemMatchHardFilters(morphine));
        Assert.False(mixer.IngredientSlots[0].DoesItemMatchHardFilters(morphine));
        Assert.False(Placed("chemistrystation").IngredientSlots[0].DoesItemMatchHardFilters(morphine));
    }

    [Fact]
    public void ASavedCycleGetsItsRecipeBackOnLoad()
    {
        // The lab is saved partway through its cycle, so the reloaded operation has to get its
        // recipe back from the id alone.
        var lab = Placed("opioidmod_industriallab", ("opioidmod_syntheticfeedstock", 1), ("opioidmod_syntheticagent", 1));
        Begin(lab);
        string guid = lab.GUID;
        string log = ModFixture.Capture(() =>
        {
            SaveManager.SaveGame();
            LoadManager.LoadGame(mod.Save);
        });
        Assert.Contains("Gave a Fentanyl Program cycle its recipe (opioidmod:fentanyl-lab)", log);
        var back = Object.FindObjectsOfType<ChemistryStation>().Single(s => s.GUID == guid);
        Assert.Equal("Fentanyl Program", back.CurrentCookOperation.recipe.RecipeTitle);
        // 240 frames at 100 minutes per second let the reloaded cycle finish and put fentanyl in
        // the output.
        RunClock(100f, 240);
        Assert.Equal("opioidmod:fentanyl", back.OutputSlot.ItemInstance?.ID);
    }

    [Fact]
    public void ABotanistStocksAndStartsTheirProcessorAndChemistsKeepOff()
    {
        var processor = Placed("opioidmod_botanicalprocessor", ("opioidmod_opiumpoppy", 2));
        // The botanist starts a few units from the processor, so a supplies stash near the origin
        // is within walking distance.
        var botanist = NPC.Create<Botanist>("machine_botanist", "Bea", "Green", processor.transform.position + new Vector3(3f, 0f, -3f));
        var stash = new GameObject("Stash").AddComponent<ITransitEntity>();
        var shelf = new ItemSlot(stash);
        shelf.SetStoredItem(Registry.GetItem("opioidmod_dreamsyrup").GetDefaultInstance(3));
        // The stash is a bare transit entity with a single output slot holding three dream syrup.
        stash.OutputSlots.Add(shelf);
        try
        {
            string log = ModFixture.Capture(() =>
            {
                // Assigning the processor to the botanist makes the mod set the botanist as the
                // station's operator, which is checked next.
                botanist.configuration.Assigns.AddItem(processor);
                Loader.RunFrames(3);
            });
            Assert.Same(botanist, processor.stationConfiguration.AssignedChemist.SelectedNPC);
            // Each missing prerequisite gives its own no-work reason in turn: no recipe, then no
            // stash, then a stash out of reach.
            Assert.Equal("The Botanical Processor has no recipe picked.", botanist.NoWorkReason);

            processor.stationConfiguration.Recipe.SetRecipe(processor.stationConfiguration.Recipe.Options[0], true);
            Loader.RunFrames(3);
            Assert.Equal("I don't have a supplies stash.", botanist.NoWorkReason);

            // A stash up on a roof is off the walkable ground.
            stash.transform.position = new Vector3(0f, 6f, 0f);
            botanist.configuration.Supplies = stash;
            Loader.RunFrames(3);
            Assert.Equal("I can't get to my supplies stash.", botanist.NoWorkReason);

            stash.transform.position = Vector3.zero;
            // 15 * 60 frames give the botanist time to walk to the stash, fetch one agent, load
            // the processor and start it.
            log = ModFixture.Capture(() => Loader.RunFrames(15 * 60));
            Assert.Contains("Botanist: Bea Green brings 1 Botanical Processing Agent from their supplies to the Botanical Processor.", log);
            Assert.Contains("Botanical Processor started Botanical Extraction (Standard quality, 120 min) by botanist Bea Green.", log);
            // The botanist takes exactly one of the three syrup the recipe needs.
            Assert.Equal(2, shelf.Quantity);
            Assert.Equal("opioidmod:extract-processor", processor.CurrentCookOperation?.RecipeID);
            // The botanist runs the processor without playing the chemistry station animation.
            Assert.False(botanist.AnimationBools["UseChemistryStation"]);

            var chemist = NPC.Create<Chemist>("machine_chemist", "Carl", "Chem", Vector3.zero);
            log = ModFixture.Capture(() =>
            {
                // A chemist given the processor has it removed within two frames, and the station
                // check gives the reason.
                chemist.configuration.Stations.AddItem(processor);
                Loader.RunFrames(2);
            });
            Assert.Empty(chemist.configuration.Stations.SelectedObjects);
            Assert.Contains("Carl Chem: took the Botanical Processor off their stations; botanists run it now.", log);
            Assert.False(chemist.configuration.IsStationValid(processor, out string reason));
            Assert.Equal("A botanist is supposed to run the Botanical Processor.", reason);
            Object.Destroy(chemist.gameObject);
        }
        finally
        {
            Object.Destroy(botanist.gameObject);
            Object.Destroy(stash.gameObject);
            Loader.RunFrames(1);
        }
    }

    [Fact]
    public void AHandlerSaysWhyTheirPressIsIdle()
    {
        var press = Placed("opioidmod_tabletpress1");
        var handler = NPC.Create<Packager>("machine_handler", "Hal", "Hand", press.transform.position + new Vector3(2f, 0f, 0f));
        try
        {
            // The clipboard's list offers the machines when clicked.
            var field = new GameObject("Stations field").AddComponent<Il2CppScheduleOne.UI.Management.ObjectListFieldUI>();
            field.Fields.Add(handler.configuration.Stations);
            field.Clicked();
            Object.Destroy(field.gameObject);
            Assert.Contains(Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.UI.Management.ObjectSelector>().Single().AllowedTypes,
                t => t.FullName == typeof(ChemistryStation).FullName);
            Assert.True(handler.configuration.IsStationValid(press, out _));
            // The mixer is a chemist's machine, so a packager may not take it.
            Assert.False(handler.configuration.IsStationValid(Placed("opioidmod_pharmamixer"), out string reason));
            Assert.Equal("A chemist is supposed to run the Pharmaceutical Mixer.", reason);

            handler.configuration.Stations.AddItem(press);
            press.stationConfiguration.Recipe.SetRecipe(press.stationConfiguration.Recipe.Options[0], true);
            Loader.RunFrames(3);
            // With a recipe picked but empty slots, the handler reports that the press isn't
            // loaded.
            Assert.Equal("The Tablet Press isn't loaded.", handler.NoWorkReason);

            press.IngredientSlots[0].SetStoredItem(Registry.GetItem("opioidmod_tabletblend").GetDefaultInstance(1));
            // Once a tablet blend is in place, 10 * 60 frames give the handler time to start the
            // press's recipe.
            Loader.RunFrames(10 * 60);
            Assert.Equal("opioidmod:oxy-press1", press.CurrentCookOperation?.RecipeID);

            // The game never sees the machines, so it would say the handler has nothing assigned.
            Assert.Empty(handler.configuration.AssignedStations);
            Loader.RunFrames(2);
            // With the press already running, the handler's reason falls back to having nothing to
            // do, and the fix hint points at loading the machines.
            Assert.Equal("There's nothing for me to do right now.", handler.NoWorkReason);
            Assert.StartsWith("Load the machines I run", handler.NoWorkFix);
        }
        finally
        {
            Object.Destroy(handler.gameObject);
            Loader.RunFrames(1);
        }
    }

    [Fact]
    public void AMachineGhostMayNotOverlapAnotherMachine()
    {
        // A tile at (-40, -40) stays clear of the 18 grid slots Place uses, so no other station
        // sits next to the lab.
        var lab = Place("opioidmod_industriallab", new Vector2(-40f, -40f));
        Loader.RunFrames(1);
        var def = (BuildableItemDefinition)Registry.GetItem("opioidmod_pharmamixer");
        var ghost = Object.Instantiate(def.BuiltItem.gameObject);
        // The grid builder is given the ghost and an item instance so its per-frame placement
        // check runs on the ghost.
        var builder = new GameObject("Build").AddComponent<BuildUpdate_Grid>();
        builder.ItemInstance = def.GetDefaultInstance(1);
        builder.BuildableItemClass = ghost.GetComponent<GridItem>();
        try
        {
            // Near enough for the models to meet, though the game's own tile check lets it by.
            ghost.transform.position = lab.transform.position + new Vector3(0.9f, 0f, 0f);
            string log = ModFixture.Capture(() => Loader.RunFrames(1));
            Assert.False(builder._validPosition);
            Assert.All(ghost.GetComponentsInChildren<TileAppearance>(), t => Assert.Equal(ETileColor.Red, t.Color));
            Assert.Contains("Placement: refused a spot for Pharmaceutical Mixer: it would go into Industrial Laboratory.", log);

            // Three units away the models no longer meet, so the spot is accepted and the tiles go
            // back to white.
            ghost.transform.position = lab.transform.position + new Vector3(3f, 0f, 0f);
            Loader.RunFrames(1);
            Assert.True(builder._validPosition);
            Assert.All(ghost.GetComponentsInChildren<TileAppearance>(), t => Assert.Equal(ETileColor.White, t.Color));
        }
        finally
        {
            Object.Destroy(builder.gameObject);
            Object.Destroy(ghost);
            Loader.RunFrames(1);
        }
    }

    [Fact]
    public void HandsOnLoadingPoursDropsMixesAndStarts()
    {
        var mixer = Placed("opioidmod_pharmamixer", ("opioidmod_pharmabase", 1), ("opioidmod_tabletfiller", 1));
        // After 30 frames, each loaded ingredient appears on the machine as a child named
        // OpioidMod_Loaded_ followed by its item id.
        Loader.RunFrames(30);
        Assert.Contains(mixer.GetComponentsInChildren<Transform>(true), t => t.name == "OpioidMod_Loaded_opioidmod_tabletfiller");

        string log = ModFixture.Capture(() => Begin(mixer, handsOn: true));
        Assert.Contains("Pharmaceutical Mixer: hands-on loading for Tablet Formulation (2 input(s)).", log);
        var task = Task.Current;
        Assert.Equal("Press E to pour the Pharmaceutical Base into the bowl", task.CurrentInstruction);
        // With hands-on loading, no cycle starts until every step of the task is done.
        Assert.Null(mixer.CurrentCookOperation);

        Loader.RunFrames(20);
        // Twenty frames let the task set up; after the press, 5 * 60 frames let the pour finish
        // before the next instruction is read.
        Press(5 * 60);
        Assert.Equal("Press E to drop the Tablet Filler into the bowl", task.CurrentInstruction);
        Press(3 * 60);
        Assert.Equal("Hold E to mix", task.CurrentInstruction);
        // Mixing progress builds only while Submit is held and is kept across a release: 66 frames
        // reach the fifties and 80 more complete it.
        Input.Hold(Input.ButtonCode.Submit, true);
        try { Loader.RunFrames(66); }
        finally { Input.Hold(Input.ButtonCode.Submit, false); }
        Assert.Matches(@"^Hold E to mix \(5\d%\)$", task.CurrentInstruction);
        Input.Hold(Input.ButtonCode.Submit, true);
        try { Loader.RunFrames(80); }
        finally { Input.Hold(Input.ButtonCode.Submit, false); }
        Assert.Equal("Press E to start the Pharmaceutical Mixer", task.CurrentInstruction);
        // The final press starts the cycle, which uses up both slots and marks the task as
        // succeeded.
        log = ModFixture.Capture(() => Press(20));

        Assert.Contains("Pharmaceutical Mixer started Tablet Formulation (Standard quality, 90 min).", log);
        Assert.Equal("opioidmod:blend-mixer", mixer.CurrentCookOperation?.RecipeID);
        Assert.All(mixer.IngredientSlots, s => Assert.Null(s.ItemInstance));
        Assert.True(task.Succeeded);
    }

    [Fact]
    public void CancellingHandsOnLoadingLeavesTheIngredients()
    {
        // Stopping the task partway through leaves both ingredients in their slots, starts no
        // cycle and leaves the station screen open.
        var mixer = Placed("opioidmod_pharmamixer", ("opioidmod_pharmabase_high", 1), ("opioidmod_tabletfiller", 1));
        Begin(mixer, handsOn: true);
        Loader.RunFrames(20);
        string log = ModFixture.Capture(() =>
        {
            Task.Current.StopTask();
            Loader.RunFrames(2);
        });
        Assert.Contains("Pharmaceutical Mixer: hands-on loading cancelled; nothing was used.", log);
        Assert.Null(mixer.CurrentCookOperation);
        Assert.Equal(1, mixer.IngredientSlots[0].Quantity);
        Assert.Equal(1, mixer.IngredientSlots[1].Quantity);
        Assert.True(Screen.IsOpen);
        Screen.Close();
    }

    [Fact]
    public void EveryMachineHasALoadingLayoutForItsRecipes()
    {
        string log = ModFixture.Capture(() =>
        {
            foreach (var type in Machines.Machines.All)
            {
                // Every machine must have a loading layout, and for each ingredient of each of its
                // recipes some input rule must list one of the item ids that ingredient accepts.
                var layout = Layouts.For(type);
                Assert.NotNull(layout);
                // Each ingredient of the machine's recipes has an input rule that takes it.
                foreach (var id in type.RecipeIds)
                    foreach (var ingredient in Machines.Machines.Recipe(id).Ingredients)
                        Assert.Contains(layout.Inputs, rule => ingredient.Items.Any(i => rule.Items.Contains(i.ID)));
            }
        });
        // The layouts must load without logging "failed to load".
        Assert.DoesNotContain("failed to load", log);
    }

    [Fact]
    public void AMachineSoundsAtItsVolumeTimesTheGamesEffectsVolume()
    {
        var audio = Singleton<AudioManager>.Instance;
        var processor = Placed("opioidmod_botanicalprocessor", ("opioidmod_poppypods", 2), ("opioidmod_dreamsyrup", 1));
        var own = processor.GetComponent<AudioSource>();
        try
        {
            // Effects volume 0.5 and a machine volume of 1.5 are set before starting, so the
            // loop's volume can be checked as their product.
            audio.SetVolume(EAudioType.SFX, 0.5f);
            mod.Edit("MachineSoundVolume", "1.5");
            Begin(processor);
            Loader.RunFrames(30);
            var sources = processor.GetComponentsInChildren<AudioSource>(true);
            // Thirty frames after starting, one of the machine's sources plays the motor start
            // clip.
            Assert.Contains(sources, s => s.isPlaying && s.clip?.name == "Electric motor start");
            var loop = processor.transform.GetComponentsInChildren<Transform>(true).Single(t => t.name == "OpioidMachineAudio").GetComponent<AudioSource>();
            Loader.RunFrames(40);
            Assert.True(loop.isPlaying);
            // The loop plays at its base 0.42 times 0.5 times 1.5, that is 0.315, checked to three
            // decimal places.
            Assert.Equal(0.42f * 0.5f * 1.5f, loop.volume, 3);
            Assert.Equal(8f, loop.clip.length, 3);
            // The station's own source is switched to looping, and within 62 frames the mod mutes
            // it so it doesn't play over the machine's sound.
            own.loop = true;
            Loader.RunFrames(62);
            Assert.True(own.mute);

            // Done: the chime, and the loop fades out.
            RunClock(150f, 60);
            Loader.RunFrames(4 * 60);
            Assert.Equal("opioidmod_botanicalextract", processor.OutputSlot.ItemInstance?.ID);
            Assert.Contains(processor.GetComponentsInChildren<AudioSource>(true), s => s.clip?.name == "Oven ding");
            Assert.False(loop.isPlaying);
        }
        finally
        {
            // Effects volume goes back to 1 and the mod's settings to their defaults, even if an
            // assertion failed.
            audio.SetVolume(EAudioType.SFX, 1f);
            mod.Defaults();
        }
    }
}
