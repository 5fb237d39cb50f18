using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.UI.Management;
using Il2CppScheduleOne.UI.Stations;
using MelonLoader;
using OpioidMod.Machines;
using OpioidMod.Visuals;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace OpioidMod.Tests;

/// <summary>The content: items, products, recipes, poppies, looks, machine models and the model assets.</summary>
[Collection("Mod")]
public sealed class ContentTests
{
    private readonly ModFixture mod;

    public ContentTests(ModFixture mod) => this.mod = mod;

    private static PlayerInventory Inventory => PlayerSingleton<PlayerInventory>.Instance;

    /// <summary>Empties the hotbar slots holding the item, as the player taking it out would.</summary>
    private static void TakeOut(string id)
    {
        foreach (var slot in Inventory.hotbarSlots)
            if (slot.ItemInstance?.ID == id) slot.ClearStoredInstance();
    }

    private static T Place<T>(string id) where T : GridItem
        => (T)Singleton<BuildManager>.Instance.CreateGridItem(Registry.GetItem(id).GetDefaultInstance(1), Object.FindObjectOfType<Grid>(), Vector2.zero, 0);

    [Fact]
    public void IngredientsAreRegisteredWithSettingsPricesRanksAndConsoleAliases()
    {
        var salts = Registry.GetItem<StorableItemDefinition>("opioidmod_hollowsalts");
        Assert.Equal("Refinery Processing Agent", salts.Name);
        Assert.Equal(80f, salts.BasePurchasePrice);
        Assert.True(salts.RequiresLevelToPurchase);
        Assert.Equal(ERank.Bagman, salts.RequiredRank.Rank);
        var high = Registry.GetItem<StorableItemDefinition>("opioidmod_syntheticfeedstock_high");
        Assert.Equal(1200f, high.BasePurchasePrice);
        Assert.Equal(ERank.Underlord, high.RequiredRank.Rank);
        Assert.IsAssignableFrom<QualityItemDefinition>(Registry.GetItem("opioidmod_refinedbatch"));
        Assert.Equal(17, Registry.Instance.AllItems.Count(i => i.ID.StartsWith("opioidmod_") && i is not BuildableItemDefinition
            && i is not SeedDefinition && i.ID != "opioidmod_narcan"));

        TakeOut("opioidmod_hollowsalts");
        Il2CppScheduleOne.Console.SubmitCommand("give refineryagent 2");
        Assert.Equal(2, Inventory.hotbarSlots.Where(s => s.ItemInstance?.ID == "opioidmod_hollowsalts").Sum(s => s.Quantity));
        TakeOut("opioidmod_hollowsalts");
    }

    [Fact]
    public void ProductsAreRegisteredStackTheirBatchAndAreDiscoveredFromTheHotbar()
    {
        var heroin = Registry.GetItem<ProductDefinition>("opioidmod:heroin");
        Assert.Equal(EDrugType.Heroin, heroin.DrugType);
        Assert.Equal(180f, heroin.Price);
        Assert.Equal(ELegalStatus.ControlledSubstance, heroin.legalStatus);
        Assert.Equal(new[] { "baggie", "jar", "brick" }, heroin.ValidPackaging.Select(p => p.ID));
        Assert.Equal(6, heroin.Properties.Count);
        Assert.Equal(24, Registry.GetItem("opioidmod:oxycodone").StackLimit);

        var fentanyl = Registry.GetItem<ProductDefinition>("opioidmod:fentanyl");
        ProductManager.DiscoveredProducts.Remove(fentanyl);
        string log = ModFixture.Capture(() =>
        {
            SaveManager.SaveGame();
            LoadManager.LoadGame(mod.Save);
            Il2CppScheduleOne.Console.SubmitCommand("give fentanyl 1");
            Loader.RunFrames(240);
        });
        TakeOut("opioidmod:fentanyl");
        Assert.Contains("Discovered Fentanyl.", log);
        Assert.Contains(fentanyl, ProductManager.DiscoveredProducts);
    }

    [Fact]
    public void StockStationsOfferTheShortcutRecipesOnlyWithTheSetting()
    {
        Assert.Contains("Registered 19 recipes:", mod.StartLog);
        var station = Place<ChemistryStation>("chemistrystation");
        var ui = Singleton<ChemistryStationInterface>.Instance;
        bool Shown(string id)
        {
            ui.Open(station);
            bool shown = ui.recipeEntries.Any(e => e.Recipe.RecipeID == id && e.gameObject.activeSelf);
            ui.Close();
            return shown;
        }
        try
        {
            Assert.False(Shown("opioidmod:morphine-basic"));
            Assert.False(Shown("opioidmod:fentanyl-lab"));
            mod.Edit("ShortcutRecipes", "true");
            Assert.True(Shown("opioidmod:morphine-basic"));
            Assert.True(Shown("opioidmod:heroin-basic"));
        }
        finally
        {
            mod.Defaults();
            Object.Destroy(station.gameObject);
        }
    }

    [Fact]
    public void PoppySeedsGrowByTemperatureHarvestAsOpiumPoppyAndHangOnTheRack()
    {
        var seed = Registry.GetItem<SeedDefinition>("opioidmod_poppyseed");
        Assert.Contains(seed, Singleton<ManagementUtilities>.Instance.Seeds);
        var picker = new GameObject("SeedField").AddComponent<ItemFieldUI>();
        picker.Fields.Add(new ItemField { Options = new() { Registry.GetItem("cocaseed") } });
        picker.Clicked();
        Assert.Contains(seed, picker.ShownOptions);

        var pot = Place<Pot>("plasticpot");
        pot.TileTemperature = 8f;
        var plant = (CocaPlant)pot.PlantSeed(seed);
        Assert.All(plant.GrowthStages, stage => Assert.Contains(stage.GetComponentsInChildren<Transform>(true),
            t => t.name.StartsWith("OpioidMod_PoppyPlant_")));
        Assert.Equal(Systems.ClimateRules.PoppyGrowth(8f, 3f, 5f), pot.GetTemperatureGrowthMultiplier(), 3);
        plant.QualityLevel = EQuality.Premium;
        var harvest = (QualityItemInstance)plant.GetHarvestedProduct(3);
        Assert.Equal(("opioidmod_opiumpoppy", 3, EQuality.Premium), (harvest.ID, harvest.Quantity, harvest.Quality));

        var rack = Place<DryingRack>("dryingrack");
        Assert.True(rack.InputSlot.DoesItemMatchHardFilters(harvest));
        rack.InputSlot.SetStoredItem(harvest);
        Loader.RunFrames(2);
        var model = rack.HangingVisuals[0].Find("OpioidMod_OpiumPoppy_Model");
        var shelf = Registry.GetItem<StorableItemDefinition>("opioidmod_opiumpoppy").StoredItem.transform.Find(model.name);
        Assert.Equal(-(shelf.localRotation * Vector3.up).y, (model.localRotation * Vector3.up).y, 3);
        Object.Destroy(pot.gameObject);
        Object.Destroy(rack.gameObject);
        Object.Destroy(picker.gameObject);
    }
}
