/*
 * Checks the mod's content inside the game session that the Mod fixture shares. It covers
 * registered items and products with their prices, ranks and packaging, the recipes stock stations
 * show, poppy seeds from pot to harvest to drying rack, the mod's own icons and models, machine
 * rigs, and the maths that fits jar contents. Most tests place grid items, run frames so per-frame
 * work happens, and read the fixture's start log or a captured log. Placed objects are destroyed
 * at the end. One test starts a separate host process to get a fresh load.
 */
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
        // Every matching slot is cleared, not just the first, so a stack split across slots is
        // removed entirely.
        foreach (var slot in Inventory.hotbarSlots)
            if (slot.ItemInstance?.ID == id) slot.ClearStoredInstance();
    }

    /// <summary>
    /// Builds a default one-unit instance of the registered item and places it on the first Grid
    /// found, at the origin with rotation 0. The cast throws if the item builds another GridItem
    /// type.
    /// </summary>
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
        // Only IDs with the underscore prefix are counted. Products, whose IDs use "opioidmod:",
        // are excluded, as are buildables, seeds and Narcan.
        Assert.Equal(17, Registry.Instance.AllItems.Count(i => i.ID.StartsWith("opioidmod_") && i is not BuildableItemDefinition
            && i is not SeedDefinition && i.ID != "opioidmod_narcan"));

        // Clearing first means the sum counts only the two units the command gives under the alias
        // "refineryagent".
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
        // Fentanyl is dropped from the discovered list before saving and reloading. The test then
        // expects it to be discovered again once it is given to the hotbar, within the 240 frames
        // that run.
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
        // The start log must report 19 recipes. A stock chemistry station is placed to see which
        // of them its interface lists.
        Assert.Contains("Registered 19 recipes:", mod.StartLog);
        var station = Place<ChemistryStation>("chemistrystation");
        var ui = Singleton<ChemistryStationInterface>.Instance;
        // An entry counts only if its GameObject is active, so a hidden entry for the same recipe
        // does not pass. The interface is closed after each look.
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
            // Restoring the defaults and destroying the station in finally keeps a failed
            // assertion from leaving shortcut recipes on, or a station on the grid, for later
            // tests.
            mod.Defaults();
            Object.Destroy(station.gameObject);
        }
    }

    [Fact]
    public void PoppySeedsGrowByTemperatureHarvestAsOpiumPoppyAndHangOnTheRack()
    {
        var seed = Registry.GetItem<SeedDefinition>("opioidmod_poppyseed");
        Assert.Contains(seed, Singleton<ManagementUtilities>.Instance.Seeds);
        Assert.NotNull(seed.StoredItem.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "OpioidMod_SeedLabel"));
        // The picker's field lists only coca seed. After a click, the poppy seed must also be
        // among the options shown.
        var picker = new GameObject("SeedField").AddComponent<ItemFieldUI>();
        picker.Fields.Add(new ItemField { Options = new() { Registry.GetItem("cocaseed") } });
        picker.Clicked();
        Assert.Contains(seed, picker.ShownOptions);

        var pot = Place<Pot>("plasticpot");
        // At a tile temperature of 8, the expected multiplier comes from ClimateRules.PoppyGrowth
        // with 8, 3 and 5, compared to three decimals.
        pot.TileTemperature = 8f;
        // The planted poppy seed yields a CocaPlant, and each of its growth stages must carry a
        // poppy model.
        var plant = (CocaPlant)pot.PlantSeed(seed);
        Assert.All(plant.GrowthStages, stage => Assert.Contains(stage.GetComponentsInChildren<Transform>(true),
            t => t.name.StartsWith("OpioidMod_PoppyPlant_")));
        Assert.Equal(Systems.ClimateRules.PoppyGrowth(8f, 3f, 5f), pot.GetTemperatureGrowthMultiplier(), 3);
        // A Premium plant harvested for 3 gives three Premium opium poppies, so quality carries
        // through.
        plant.QualityLevel = EQuality.Premium;
        var harvest = (QualityItemInstance)plant.GetHarvestedProduct(3);
        Assert.Equal(("opioidmod_opiumpoppy", 3, EQuality.Premium), (harvest.ID, harvest.Quantity, harvest.Quality));

        var rack = Place<DryingRack>("dryingrack");
        Assert.True(rack.InputSlot.DoesItemMatchHardFilters(harvest));
        rack.InputSlot.SetStoredItem(harvest);
        // Two frames let the rack build its hanging visuals.
        Loader.RunFrames(2);
        var model = rack.HangingVisuals[0].Find("OpioidMod_OpiumPoppy_Model");
        var shelf = Registry.GetItem<StorableItemDefinition>("opioidmod_opiumpoppy").StoredItem.transform.Find(model.name);
        // The y part of the hanging model's up vector must be the negative of the shelf model's,
        // so the poppy hangs flipped.
        Assert.Equal(-(shelf.localRotation * Vector3.up).y, (model.localRotation * Vector3.up).y, 3);
        Object.Destroy(pot.gameObject);
        Object.Destroy(rack.gameObject);
        Object.Destroy(picker.gameObject);
    }

    [Fact]
    public void IngredientsNarcanAndSeedsWearTheirOwnModelsTintsAndIcons()
    {
        // These are the icons of vanilla items. None of the mod's items may reuse them.
        var borrowed = new[] { "pseudo", "acid", "phosphorus", "cocaseed" }.Select(id => Registry.GetItem(id).Icon).ToList();
        var ours = Registry.Instance.AllItems.OfType<StorableItemDefinition>()
            .Where(i => i.ID.StartsWith("opioidmod_") && i is not BuildableItemDefinition).ToList();
        Assert.Equal(19, ours.Count);
        Assert.All(ours, item =>
        {
            Assert.NotNull(item.Icon);
            Assert.DoesNotContain(item.Icon, borrowed);
        });
        // The seed's icon is queued once the save has loaded; the game draws from the frame after.
        Assert.Contains("Opium Poppy Seeds: icon made.", mod.StartLog);
        var blend = Registry.GetItem<StorableItemDefinition>("opioidmod_tabletblend");
        Assert.Contains(blend.StoredItem.GetComponentsInChildren<MeshFilter>(true),
            f => f.sharedMesh != null && f.sharedMesh.name.Contains("TabletBlend"));
        // ToHtmlStringRGB turns the tint (0.95, 0.95, 0.97) into F2F2F7: 0.95 times 255 rounds to
        // 242, and 0.97 times 255 rounds to 247. The material name must end with that tint.
        Assert.EndsWith("_OpioidMod_" + ColorUtility.ToHtmlStringRGB(new Color(0.95f, 0.95f, 0.97f)),
            blend.StationItem.GetComponentInChildren<Renderer>(true).sharedMaterial.name);
    }

    [Fact]
    public void IconsTheGameCantDrawAtLoadAreRetriedAndRedrawnInOpenSlotsAndFilters()
    {
        // A session of its own: the example host on a save whose hotbar holds Narcan and poppy seeds.
        string folder = Path.Combine(mod.Folder, "IconRun");
        Directory.CreateDirectory(folder);
        // The save's hotbar holds 2 Narcan and 1 poppy seed, which are the two item slots the log
        // later says were redrawn.
        File.WriteAllText(Path.Combine(folder, "Game.json"),
            """{"Hotbar":[{"ID":"opioidmod_narcan","Quantity":2},{"ID":"opioidmod_poppyseed","Quantity":1}]}""");
        // Runs Host.dll with 240 and the save folder as arguments, using the dotnet path from
        // DOTNET_HOST_PATH when it is set.
        var start = new System.Diagnostics.ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = folder,
            RedirectStandardOutput = true,
        };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "240", folder })
            start.ArgumentList.Add(arg);
        using var host = System.Diagnostics.Process.Start(start)!;
        // Standard output is read to the end before waiting for exit, so a full pipe cannot stall
        // the child process.
        string log = host.StandardOutput.ReadToEnd();
        host.WaitForExit();

        Assert.Equal(0, host.ExitCode);
        int loaded = log.IndexOf("Multiplayer: you're the host", StringComparison.Ordinal);
        // The Narcan icon line must come after the host line, which shows the icon was made only
        // after the save loaded.
        Assert.InRange(log.IndexOf("Narcan: icon made.", StringComparison.Ordinal), loaded + 1, int.MaxValue);
        Assert.Contains("Icons: redrew 2 item slot(s) that were showing a borrowed icon.", log);
        Assert.Contains("Icons: redrew 8 slot filter button(s).", log);
    }

    [Fact]
    public void DrugsHaveTheirLooseLookIconAndOwnContentsInBaggiesAndJars()
    {
        // S1API keeps filled-packaging models under this cache object.
        var cache = Resources.FindObjectsOfTypeAll<Transform>().First(t => t.name == "S1API_ProductPresentationCache");
        foreach (var id in new[] { "opioidmod:morphine", "opioidmod:heroin", "opioidmod:oxycodone", "opioidmod:percocet", "opioidmod:fentanyl", "opioidmod:lacedheroin" })
        {
            Assert.NotEqual(Registry.GetItem("cocaine").Icon, Registry.GetItem(id).Icon);
            foreach (var packaging in new[] { "baggie", "jar" })
            {
                // In each filled baggie and jar, the product's first child is the borrowed model.
                // The mod's contents sit under it and must be the only renderers left enabled.
                var borrowed = cache.Find($"{id}_{packaging}_Filled/Contents/Product").GetChild(0);
                var contents = borrowed.Find("OpioidMod_Contents");
                Assert.True(contents.gameObject.activeSelf);
                Assert.Contains(contents.GetComponentsInChildren<Renderer>(true), r => r.enabled);
                Assert.All(borrowed.GetComponentsInChildren<Renderer>(true).Where(r => !r.transform.IsChildOf(contents)), r => Assert.False(r.enabled));
            }
            // Bricks get no contents of their own.
            Assert.Null(cache.Find($"{id}_brick_Filled/Contents/Product").GetChild(0).Find("OpioidMod_Contents"));
        }
        // Every jar is fitted by its own glass, none by cocaine's contents.
        Assert.Contains("own model in the jar (space 0.100 x 0.100 x 0.100, fitted inside the glass", mod.StartLog);
        Assert.DoesNotContain("glass not found", mod.StartLog);
    }

    [Fact]
    public void EachMachineGetsItsRigAndThePharmaMixerRunsThroughItsStates()
    {
        // Every machine type is placed as a ChemistryStation by its Id.
        var stations = Machines.Machines.All.Select(type => (type, station: Place<ChemistryStation>(type.Id))).ToList();
        try
        {
            // Two frames let each station build its rig.
            Loader.RunFrames(2);
            // The placement ghost's copy stays on a placed station, hidden; the live rig is the one drawn.
            Transform Live(ChemistryStation station) => Assert.Single(station.GetComponentsInChildren<Transform>(true),
                t => t.name.StartsWith("OpioidMod_") && t.parent.name == "OpioidMod_MachineModel"
                    && t.GetComponentsInChildren<MeshRenderer>(true).Any(r => !r.forceRenderingOff));
            Assert.All(stations, s => Live(s.station));
            var mixer = stations.First(s => s.type == Machines.Machines.PharmaMixer).station;
            var rig = Live(mixer);
            Assert.Equal("OpioidMod_PharmaMixer", rig.name);
            var paddle = rig.Find("Paddle");
            var powder = rig.Find("Powder");
            Assert.False(powder.gameObject.activeSelf);
            var idle = paddle.localRotation;

            // After 60 frames of the mixer's cook, dust smoke must exist, the powder must show,
            // and the paddle must have turned from its idle pose.
            mixer.SendCookOperation(new ChemistryCookOperation("opioidmod:blend-mixer", EQuality.Standard, Color.white, 0f));
            Loader.RunFrames(60);
            Assert.NotNull(rig.Find("OpioidMod_DustSmoke"));
            Assert.True(powder.gameObject.activeSelf);
            Assert.NotEqual(idle, paddle.localRotation);

            // Once the operation is finalized and 200 frames have run, the powder settles at a y
            // scale of 0.8 and the output slot holds the tablet blend.
            mixer.FinalizeOperation();
            Loader.RunFrames(200);
            Assert.Equal(0.8f, powder.localScale.y, 2);
            Assert.Equal("opioidmod_tabletblend", mixer.OutputSlot.ItemInstance.ID);
        }
        finally
        {
            foreach (var (_, station) in stations) Object.Destroy(station.gameObject);
            // Destroy is carried out at frame end, so one frame runs to clear the stations before
            // the next test.
            Loader.RunFrames(1);
        }
    }

    [Fact]
    public void EveryModelAssetTheCodeNamesShipsAndLoads()
    {
        // A clean start log means no model, part or anchor failed to resolve.
        Assert.DoesNotContain("failed to load", mod.StartLog);
        Assert.DoesNotContain("no part", mod.StartLog);
        Assert.DoesNotContain("no anchor", mod.StartLog);
        // Each asset name maps to the parts the code looks up in it.
        var required = new Dictionary<string, string[]>
        {
            ["opioid_items"] = new[] { "PodsFresh", "Narcan", "Pod", "Leaf" },
            ["purifying_agent"] = new[] { "PurifyingAgent" },
            ["drug_heroin"] = new[] { "Drug" },
            ["combination_machine"] = new[] { "Agitator", "Powder" },
            ["industrial_lab"] = new[] { "Stirrer", "LiquidBowl", "LiquidColumn", "Cap" },
            ["industrial_refinery"] = new[] { "Liquid", "Agitator", "BeaconRotor" },
            ["refinery_gauge"] = new[] { "Needle" },
            ["tablet_press"] = new[] { "Turret", "Punch", "Tablet" },
            ["botanical_processor"] = new[] { "Button", "Glass", "Stirrer", "Liquid" },
            ["finishing_station"] = new[] { "Fan", "GlowLeft", "GlowRight" },
            ["pharma_mixer"] = new[] { "Paddle", "Powder" },
            ["loading_port"] = new[] { "Cover" },
        };
        var holder = new GameObject("ModelCheck");
        foreach (var (name, parts) in required)
        {
            var asset = ModelAsset.Get(name);
            Assert.NotNull(asset);
            var made = asset.Instantiate(holder.transform);
            // Each part must resolve in the instantiated copy and carry a mesh with nonzero
            // bounds.
            Assert.All(parts, part => Assert.True(made[part].GetComponent<MeshFilter>().sharedMesh.bounds.size.magnitude > 0f));
        }
        Object.Destroy(holder);
    }

    [Fact]
    public void JarContentsShrinkToTheGlassOnlyWhenTheyPokeOutAndUnmeasurableOnesReportMinusOne()
    {
        var inside = new VisualKit.JarInside(0.066f, 0.073f, 0.016f, 0.1f);
        // Builds a root with a single cube of the given size whose base rests on the root's
        // origin.
        GameObject Block(Vector3 size)
        {
            var root = new GameObject("JarModel");
            var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cube.transform.SetParent(root.transform, false);
            cube.transform.localPosition = new Vector3(0f, size.y / 2f, 0f);
            cube.transform.localScale = size;
            return root;
        }

        var tall = Block(new Vector3(0.05f, 0.2f, 0.05f));
        // The 0.2-high block returns factor 0.5, giving a height of 0.1. The scale is applied to
        // the child, and the root stays at one.
        Assert.Equal(0.5f, VisualKit.ContainInJar(tall, inside), 3);
        Assert.Equal(0.5f, tall.transform.GetChild(0).localScale.y / 0.2f, 3);
        Assert.Equal(Vector3.one, tall.transform.localScale);
        // A block that already fits returns exactly 1 and is left as it is.
        Assert.Equal(1f, VisualKit.ContainInJar(Block(new Vector3(0.02f, 0.05f, 0.02f)), inside));
        // Wide at the top: the chamfer leans in, so the rim limits it more than the wall alone.
        float rim = VisualKit.ContainInJar(Block(new Vector3(0.12f, 0.1f, 0.12f)), inside);
        // The 0.12-wide block reaches 0.06 times the square root of 2, about 0.0849, at its
        // corners. The wall alone would allow a factor of 0.073 / 0.0849, about 0.86, and the
        // result must be smaller.
        Assert.True(rim < 0.073f / (0.06f * Mathf.Sqrt(2f)));
        // An object with nothing to measure returns -1.
        Assert.Equal(-1f, VisualKit.ContainInJar(new GameObject("Empty"), inside));
    }

    [Fact]
    public void OnlyPoppyPotsTakeThePoppyClimateAndAMissingModelIsWarnedOnceAndCached()
    {
        // At 36 degrees, a pot with a coca seed keeps the multiplier of an empty pot, so only
        // poppies get the poppy climate.
        var pot = Place<Pot>("plasticpot");
        pot.TileTemperature = 36f;
        float vanilla = pot.GetTemperatureGrowthMultiplier();
        pot.PlantSeed(Registry.GetItem<SeedDefinition>("cocaseed"));
        Assert.Equal(vanilla, pot.GetTemperatureGrowthMultiplier());
        Object.Destroy(pot.gameObject);

        // Two lookups of a missing model both return null, but only one warning line may appear,
        // so the failure is cached.
        string log = ModFixture.Capture(() =>
        {
            Assert.Null(ModelAsset.Get("no_such_model"));
            Assert.Null(ModelAsset.Get("no_such_model"));
        });
        Assert.Single(log.Split('\n'), line => line.Contains("Model no_such_model failed to load"));
    }
}
