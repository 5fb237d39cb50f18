// Stand-in for the game's world as a save opens it: the base items with their models, the managers, the player, a few customers, the shops and the screens, built from code.
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.FX;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Packaging;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.Tools;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Handover;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Management;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Phone.Messages;
using Il2CppScheduleOne.UI.Phone.ProductManagerApp;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.UI.Stations;
using Il2CppScheduleOne.Variables;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.UI;
using Grid = Il2CppScheduleOne.Tiles.Grid;

namespace Il2CppScheduleOne.Building
{
    /// <summary>Puts bought objects into the world.</summary>
    public class BuildManager : Singleton<BuildManager>
    {
        /// <summary>Places a copy of the item's BuiltItem on the grid at the tile, turned by the rotation (degrees).</summary>
        public GridItem CreateGridItem(ItemInstance item, Grid grid, Vector2 originCoordinate, int rotation, string guid = "")
        {
            if (item?.Definition is not BuildableItemDefinition definition || definition.BuiltItem is not GridItem prefab)
            {
                throw new ArgumentException($"{item?.ID ?? "null"} isn't an item placed on a grid.");
            }

            var placed = Object.Instantiate(prefab.gameObject);
            placed.name = definition.Name;
            if (grid != null)
            {
                placed.transform.SetParent(grid.transform, true);
            }

            var gridItem = placed.GetComponent<GridItem>();
            gridItem.InitializeGridItem(item, grid, originCoordinate, rotation, string.IsNullOrEmpty(guid) ? Guid.NewGuid().ToString() : guid);
            return gridItem;
        }
    }
}

namespace Il2CppScheduleOne.Persistence
{
    /// <summary>
    /// Builds the world. The base items, their models and the tables the game keeps for the whole
    /// session are made once and kept across loads; the scene (managers, player, customers, shops,
    /// screens) is made for each load.
    /// </summary>
    internal static class World
    {
        public const string OscarsStore = "Oscar's Store";
        public const string GasMart = "Gas-Mart";

        private static GameObject prefabs;
        private static bool navMeshBaked;

        /// <summary>Makes the session-wide part once: Registry with the base items, the effect
        /// table, input and audio.</summary>
        public static void EnsurePersistent()
        {
            if (prefabs != null)
            {
                return;
            }

            prefabs = new GameObject("Game prefabs");
            prefabs.SetActive(false);
            Object.DontDestroyOnLoad(prefabs);
            LayerMask.NameLayer(8, "Viewmodel");
            LayerMask.NameLayer(9, "Props");
            var managers = new GameObject("Persistent managers");
            Object.DontDestroyOnLoad(managers);
            managers.AddComponent<Registry>();
            managers.AddComponent<GameInput>();
            managers.AddComponent<AudioManager>().MainGameMixer = new AudioMixerGroup { name = "Game" };
            var utility = managers.AddComponent<PropertyUtility>();
            BuildEffects(utility);
            BuildItems(managers.GetComponent<Registry>(), utility);
            BuildSounds();
        }

        /// <summary>Some of the game's sound effects, by their names (half a second, silent).</summary>
        private static void BuildSounds()
        {
            string[] names =
            {
                "Liquid fill", "Sand pour", "Liquid stirring", "Pot of liquid boil loop", "Pour water onto surface",
                "Gentle running water LOOPED", "Electric motor start", "Electric motor loop", "Electric motor stop",
                "Oven ding", "Light switch on", "Light switch off", "Tick 1", "Tick 2", "Tick 3", "Twig Crunch", "Snort 1",
                "Spray 1", "Spray 2", "Spray 3",
            };
            foreach (var name in names)
            {
                var clip = AudioClip.Create(name, 11025, 1, 22050, false);
                clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }
        }

        private static void BuildEffects(PropertyUtility utility)
        {
            (string Id, string Name, float Addictiveness, Color Color)[] effects =
            {
                ("calming", "Calming", 0.05f, new Color(1f, 0.85f, 0.6f)),
                ("euphoric", "Euphoric", 0.24f, new Color(1f, 0.92f, 0.4f)),
                ("sedating", "Sedating", 0.13f, new Color(0.42f, 0.45f, 0.8f)),
                ("foggy", "Foggy", 0.1f, new Color(0.7f, 0.7f, 0.7f)),
                ("energizing", "Energizing", 0.34f, new Color(0.6f, 1f, 0.3f)),
                ("focused", "Focused", 0.16f, new Color(0.45f, 0.9f, 1f)),
                ("munchies", "Munchies", 0.1f, new Color(0.8f, 0.45f, 0.3f)),
                ("paranoia", "Paranoia", 0f, new Color(0.8f, 0.3f, 0.3f)),
                ("refreshing", "Refreshing", 0.1f, new Color(0.6f, 1f, 0.8f)),
            };
            foreach (var (id, name, addictiveness, color) in effects)
            {
                var effect = ScriptableObject.CreateInstance<Effect>();
                effect.ID = id;
                effect.Name = name;
                effect.name = name;
                effect.Addictiveness = addictiveness;
                effect.LabelColor = color;
                utility.AllProperties.Add(effect);
            }

            foreach (var (type, name) in new[] { (EDrugType.Marijuana, "Marijuana"), (EDrugType.Methamphetamine, "Methamphetamine"), (EDrugType.Cocaine, "Cocaine"), (EDrugType.MDMA, "MDMA"), (EDrugType.Shrooms, "Shrooms") })
            {
                utility.DrugTypeDatas.Add(new PropertyUtility.DrugTypeData { DrugType = type, Name = name, Color = Color.white });
            }
        }

        private static Effect EffectOf(PropertyUtility utility, string id) => utility.AllProperties.First(e => e.ID == id);

        /// <summary>An inactive model under the prefab root: a child per part, each a primitive.</summary>
        private static GameObject Prefab(string name, params (string Name, PrimitiveType Shape, Vector3 Position, Vector3 Scale)[] parts)
        {
            var go = new GameObject(name);
            go.transform.SetParent(prefabs.transform, false);
            foreach (var (partName, shape, position, scale) in parts)
            {
                Part(go.transform, partName, shape, position, scale);
            }

            return go;
        }

        private static GameObject Part(Transform parent, string name, PrimitiveType shape, Vector3 position, Vector3 scale)
        {
            var part = GameObject.CreatePrimitive(shape);
            part.name = name;
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            part.transform.localScale = scale;
            return part;
        }

        private static T Define<T>(Registry registry, string id, string name, float price, int stackLimit) where T : StorableItemDefinition
        {
            var item = ScriptableObject.CreateInstance<T>();
            item.ID = id;
            item.Name = name;
            item.name = name;
            item.Description = name + ".";
            item.BasePurchasePrice = price;
            item.StackLimit = stackLimit;
            item.Icon = Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f);
            item.Icon.name = name + " icon";
            item.StoredItem = Prefab(name + "_Stored", ("Model", PrimitiveType.Cube, new Vector3(0f, 0.05f, 0f), new Vector3(0.1f, 0.1f, 0.1f))).AddComponent<StoredItem>();
            item.Equippable = Prefab(name + "_Equippable", ("Model", PrimitiveType.Cube, Vector3.zero, new Vector3(0.08f, 0.08f, 0.08f))).AddComponent<Equippable>();
            item.StationItem = Prefab(name + "_StationItem", ("Model", PrimitiveType.Cylinder, Vector3.zero, new Vector3(0.1f, 0.1f, 0.1f))).AddComponent<StationItem>();
            registry.AddToRegistry(item);
            return item;
        }

        private static void BuildItems(Registry registry, PropertyUtility utility)
        {
            var pseudo = Define<QualityItemDefinition>(registry, "pseudo", "Pseudo", 60f, 20);
            pseudo.legalStatus = ELegalStatus.ControlledSubstance;
            Define<StorableItemDefinition>(registry, "acid", "Acid", 40f, 10);
            Define<StorableItemDefinition>(registry, "phosphorus", "Phosphorus", 40f, 10);
            Define<StorableItemDefinition>(registry, "cuke", "Cuke", 6f, 20);
            var leaf = Define<QualityItemDefinition>(registry, "cocaleaf", "Coca Leaf", 10f, 20);
            ItemFilter_Dryable.DryableIds.Add(leaf.ID);

            var baggie = Packaging(registry, "baggie", "Baggie", 1, 1f);
            var jar = Packaging(registry, "jar", "Jar", 5, 3f);
            var brick = Packaging(registry, "brick", "Brick", 20, 5f);
            var glass = jar.FunctionalPackaging.transform.Find("Body").GetComponent<Renderer>();
            glass.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "jar glass" };

            var cocaine = Define<ProductDefinition>(registry, "cocaine", "Cocaine", 150f, 20);
            cocaine.legalStatus = ELegalStatus.HighSeverityDrug;
            cocaine.Price = 150f;
            cocaine.MarketValue = 150f;
            cocaine.DrugTypes.Add(new DrugTypeContainer { DrugType = EDrugType.Cocaine });
            cocaine.Properties.Add(EffectOf(utility, "energizing"));
            cocaine.Properties.Add(EffectOf(utility, "focused"));
            cocaine.ValidPackaging.Add(baggie);
            cocaine.ValidPackaging.Add(jar);
            cocaine.ValidPackaging.Add(brick);
            foreach (var root in new[] { cocaine.StoredItem.gameObject, cocaine.Equippable.gameObject })
            {
                var visuals = new GameObject("Visuals");
                visuals.transform.SetParent(root.transform, false);
                var container = Part(visuals.transform, "Cocaine", PrimitiveType.Sphere, Vector3.zero, new Vector3(0.05f, 0.02f, 0.05f));
                visuals.AddComponent<CocaineVisualsSetter>().VisualsContainer = container.transform;
            }

            BuildSeed(registry, leaf);
            var station = Buildable<ChemistryStation>(registry, "chemistrystation", "Chemistry Station", 800f, StationPrefab);
            station.BuiltItem.GetComponentInChildren<Renderer>(true).sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "chemistry station mat" };
            var mixer = Buildable<MixingStation>(registry, "mixingstation", "Mixing Station", 500f, null);
            mixer.BuiltItem.GetComponentInChildren<Renderer>(true).sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "mixing station main mat" };
            Buildable<PackagingStation>(registry, "packagingstation", "Packaging Station", 100f, null);
            Buildable<DryingRack>(registry, "dryingrack", "Drying Rack", 300f, null);
            Buildable<Pot>(registry, "plasticpot", "Plastic Pot", 20f, null);

            var shroomAnimation = Prefab("ShroomConsumeAnimation", ("Mushroom", PrimitiveType.Sphere, Vector3.zero, new Vector3(0.05f, 0.05f, 0.05f)));
            shroomAnimation.AddComponent<ProductConsumeAnimation>()._thirdPersonEquippable = shroomAnimation.transform.Find("Mushroom").gameObject;
        }

        private static PackagingDefinition Packaging(Registry registry, string id, string name, int quantity, float price)
        {
            var packaging = Define<PackagingDefinition>(registry, id, name, price, 20);
            packaging.Quantity = quantity;
            var functional = Prefab(name + "_Functional", ("Body", PrimitiveType.Cylinder, new Vector3(0f, 0.05f, 0f), new Vector3(0.08f, 0.05f, 0.08f)));
            functional.AddComponent<FunctionalPackaging>().Definition = packaging;
            packaging.FunctionalPackaging = functional.GetComponent<FunctionalPackaging>();
            return packaging;
        }

        /// <summary>The coca seed: its vial, and a coca plant with four growth stages and one harvestable that gives coca leaves.</summary>
        private static void BuildSeed(Registry registry, QualityItemDefinition leaf)
        {
            var seed = Define<SeedDefinition>(registry, "cocaseed", "Coca Seed", 50f, 10);
            var held = seed.Equippable.gameObject;
            Object.DestroyImmediate(seed.Equippable);
            seed.Equippable = held.AddComponent<Equippable_Seed>();
            ((Equippable_Seed)seed.Equippable).Seed = seed;
            var vial = Prefab("CocaSeedVial", ("Vial", PrimitiveType.Cylinder, Vector3.zero, new Vector3(0.03f, 0.05f, 0.03f)));
            seed.FunctionSeedPrefab = vial.AddComponent<FunctionalSeed>();

            var plantRoot = Prefab("CocaPlant");
            var plant = plantRoot.AddComponent<CocaPlant>();
            plant.SeedDefinition = seed;
            var stages = new PlantGrowthStage[4];
            for (int i = 0; i < stages.Length; i++)
            {
                float height = 0.15f * (i + 1);
                var stage = new GameObject("Stage " + (i + 1));
                stage.transform.SetParent(plantRoot.transform, false);
                Part(stage.transform, "Stem", PrimitiveType.Cylinder, new Vector3(0f, height / 2f, 0f), new Vector3(0.03f, height / 2f, 0.03f));
                Part(stage.transform, "Leaves", PrimitiveType.Sphere, new Vector3(0f, height, 0f), new Vector3(0.1f + 0.05f * i, 0.08f, 0.1f + 0.05f * i));
                stages[i] = stage.AddComponent<PlantGrowthStage>();
            }

            plant.GrowthStages = new Il2CppReferenceArray<PlantGrowthStage>(stages);
            var harvest = new GameObject("Harvestable");
            harvest.transform.SetParent(stages[^1].transform, false);
            harvest.transform.localPosition = new Vector3(0.1f, 0.55f, 0f);
            Part(harvest.transform, "Leaf", PrimitiveType.Cube, Vector3.zero, new Vector3(0.06f, 0.01f, 0.04f));
            harvest.AddComponent<BoxCollider>().size = new Vector3(0.1f, 0.1f, 0.1f);
            var harvestable = harvest.AddComponent<PlantHarvestable>();
            harvestable.Product = leaf;
            plant.Harvestable = harvestable;
            seed.PlantPrefab = plant;
        }

        /// <summary>A placeable item whose BuiltItem is a prefab with the component, a model, a
        /// "Bounds" box, a camera spot in front, an access point and a footprint of two tiles.</summary>
        private static BuildableItemDefinition Buildable<T>(Registry registry, string id, string name, float price, Action<GameObject> more) where T : GridItem
        {
            var item = Define<BuildableItemDefinition>(registry, id, name, price, 1);
            var built = Prefab(name + "_Built", ("Model", PrimitiveType.Cube, new Vector3(0f, 0.5f, 0f), new Vector3(1f, 1f, 0.6f)));
            built.AddComponent<NetworkObject>();
            var bounds = new GameObject("Bounds");
            bounds.transform.SetParent(built.transform, false);
            var box = bounds.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0.6f, 0f);
            box.size = new Vector3(1f, 1.2f, 0.6f);
            var footprint = new GameObject("Footprint");
            footprint.transform.SetParent(built.transform, false);
            for (int i = 0; i < 2; i++)
            {
                var tile = new GameObject($"Tile ({i}, 0)");
                tile.transform.SetParent(footprint.transform, false);
                tile.transform.localPosition = new Vector3((i - 0.5f) * Grid.TileSize, 0f, 0f);
                tile.AddComponent<FootprintTile>().tileAppearance = tile.AddComponent<TileAppearance>();
            }

            item.BuiltItem = built.AddComponent<T>();
            more?.Invoke(built);
            return item;
        }

        private static void StationPrefab(GameObject built)
        {
            var station = built.GetComponent<ChemistryStation>();
            Part(built.transform, "Flask", PrimitiveType.Sphere, new Vector3(0.2f, 1.1f, 0f), new Vector3(0.2f, 0.2f, 0.2f));
            var camera = new GameObject("CameraPosition");
            camera.transform.SetParent(built.transform, false);
            camera.transform.localPosition = new Vector3(0f, 1.6f, -0.9f);
            camera.transform.localRotation = Quaternion.Euler(35f, 0f, 0f);
            station.CameraPosition_Default = camera.transform;
            var access = new GameObject("AccessPoint");
            access.transform.SetParent(built.transform, false);
            access.transform.localPosition = new Vector3(0f, 0f, -0.8f);
            station.AccessPoints = new Il2CppReferenceArray<Transform>(new[] { access.transform });
            var lamp = new GameObject("Lamp");
            lamp.transform.SetParent(built.transform, false);
            lamp.transform.localPosition = new Vector3(0f, 1.3f, 0f);
            lamp.AddComponent<Light>();
            built.AddComponent<AudioSource>();
            var steam = new GameObject("Steam");
            steam.transform.SetParent(built.transform, false);
            steam.transform.localPosition = new Vector3(0.2f, 1.3f, 0f);
            var main = steam.AddComponent<ParticleSystem>().main;
            main.loop = true;
            steam.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Steam" };
        }

        /// <summary>Makes the scene of a load: managers, screens, the player, customers and shops.</summary>
        public static void BuildScene()
        {
            if (!navMeshBaked)
            {
                navMeshBaked = true;
                // Humanoid (0) and Ignore Costs (2): the whole town.
                for (int agent = 0; agent < 3; agent += 2)
                {
                    NavMesh.AddSurface(agent, 0, new Bounds(Vector3.zero, new Vector3(400f, 0.2f, 400f)));
                }

                // Big Humanoid: the town but the narrow alley behind the Laundromat (x 18..22, z -20..-10).
                NavMesh.AddSurface(1, 0, new Bounds(new Vector3(-91f, 0f, 0f), new Vector3(218f, 0.2f, 400f)));
                NavMesh.AddSurface(1, 0, new Bounds(new Vector3(111f, 0f, 0f), new Vector3(178f, 0.2f, 400f)));
                NavMesh.AddSurface(1, 0, new Bounds(new Vector3(20f, 0f, -110f), new Vector3(4f, 0.2f, 180f)));
                NavMesh.AddSurface(1, 0, new Bounds(new Vector3(20f, 0f, 95f), new Vector3(4f, 0.2f, 210f)));
            }

            var managers = new GameObject("Managers");
            managers.AddComponent<NPCManager>();
            managers.AddComponent<TimeManager>();
            managers.AddComponent<MoneyManager>().cashBalance = 500f;
            managers.AddComponent<VariableDatabase>();
            managers.AddComponent<ProductManager>();
            managers.AddComponent<LevelManager>();
            managers.AddComponent<ManagementUtilities>().Seeds.Add((SeedDefinition)Registry.GetItem("cocaseed"));
            managers.AddComponent<ManagementClipboard>();
            managers.AddComponent<InteractionManager>();
            managers.AddComponent<PostProcessingManager>();
            managers.AddComponent<NotificationsManager>();
            managers.AddComponent<DialogueCanvas>();
            managers.AddComponent<HandoverScreen>();
            managers.AddComponent<BuildManager>();
            var map = managers.AddComponent<Il2CppScheduleOne.Map.Map>();
            foreach (EMapRegion region in Enum.GetValues(typeof(EMapRegion)))
            {
                map.Regions.Add(new MapRegionData { Region = region, Name = region.ToString(), IsUnlocked = region == EMapRegion.Northtown });
            }

            new GameObject("Property").AddComponent<Grid>();
            HUD.Build();
            ChemistryStationInterface.Build();
            Screen<ObjectSelector>("ObjectSelector");
            Screen<FilterConfigPanel>("FilterConfigPanel");
            BuildPhone();
            Player.CreateLocal(new Vector3(0f, 0f, -3f));
            BuildDeliveryLocations();
            BuildDeadDrops();
            BuildCustomers();
            BuildShops();
        }

        private static T Screen<T>(string name) where T : Component
        {
            var go = new GameObject(name);
            go.UiRect();
            var screen = go.AddComponent<T>();
            go.SetActive(false);
            return screen;
        }

        private static Text Label(Transform parent, string name, string text)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var label = go.AddComponent<Text>();
            label.text = text;
            return label;
        }

        /// <summary>The phone: messages, the product manager with a section per drug type, deliveries and the order screen.</summary>
        private static void BuildPhone()
        {
            var phone = new GameObject("Phone");
            phone.AddComponent<Canvas>();
            var messages = new GameObject("Messages");
            messages.transform.SetParent(phone.transform, false);
            messages.AddComponent<MessagesApp>().dialoguePageNameText = Label(messages.transform, "Name", "");

            var products = new GameObject("Products");
            products.UiRect();
            products.transform.SetParent(phone.transform, false);
            var app = products.AddComponent<ProductManagerApp>();
            foreach (var (type, title) in new[] { (EDrugType.Marijuana, "Marijuana"), (EDrugType.Methamphetamine, "Meth"), (EDrugType.Cocaine, "Cocaine"), (EDrugType.Shrooms, "Shrooms") })
            {
                var section = new GameObject(title);
                section.UiRect();
                section.transform.SetParent(products.transform, false);
                var container = section.AddComponent<ProductTypeContainer>();
                container._drugType = type;
                var heading = new GameObject("Title");
                heading.transform.SetParent(section.transform, false);
                heading.AddComponent<TextMeshProUGUI>().text = title;
                var entries = new GameObject("Entries");
                container.Enteries = entries.UiRect();
                entries.transform.SetParent(section.transform, false);
                var none = new GameObject("None");
                container._noneDisplay = none.UiRect();
                none.transform.SetParent(entries.transform, false);
                app.ProductTypeContainers.Add(container);
            }

            var deliveries = new GameObject("Deliveries");
            deliveries.transform.SetParent(phone.transform, false);
            var delivery = deliveries.AddComponent<DeliveryApp>();
            delivery._deliveryScreen = deliveries.AddComponent<DeliveryScreen>();

            var order = new GameObject("PhoneShop");
            order.UiRect();
            order.transform.SetParent(phone.transform, false);
            var shop = order.AddComponent<PhoneShopInterface>();
            shop.TitleLabel = Label(order.transform, "Title", "");
            shop.SubtitleLabel = Label(order.transform, "Subtitle", "");
            var list = new GameObject("Items");
            shop.ItemContainer = list.UiRect();
            list.transform.SetParent(order.transform, false);
            shop.ItemContainer.sizeDelta = new Vector2(400f, 300f);
            list.AddComponent<VerticalLayoutGroup>().spacing = 4f;
            order.SetActive(false);
        }

        /// <summary>Where customers meet the player for deals, each with the spot the customer stands on.</summary>
        private static void BuildDeliveryLocations()
        {
            foreach (var (name, at) in new[] { ("Next to Medical Center", new Vector3(-52f, 0f, 64f)), ("Behind the Laundromat", new Vector3(20f, 0f, -15f)), ("Town Hall Steps", new Vector3(-5f, 0f, 30f)) })
            {
                var go = new GameObject(name);
                go.transform.position = at;
                var location = go.AddComponent<DeliveryLocation>();
                location.LocationName = name;
                var stand = new GameObject("CustomerStandPoint");
                stand.transform.SetParent(go.transform, false);
                stand.transform.localPosition = new Vector3(1f, 0f, 0f);
                location.CustomerStandPoint = stand.transform;
            }
        }

        /// <summary>The dead drops suppliers leave orders in.</summary>
        private static void BuildDeadDrops()
        {
            foreach (var (name, at) in new[] { ("Behind Medical Practice", new Vector3(-56f, 0f, 70f)) })
            {
                var go = new GameObject(name);
                go.transform.position = at;
                go.AddComponent<DeadDrop>().DeadDropName = name;
            }
        }

        /// <summary>Four customers (three unlocked), with their tastes, budgets and order days.</summary>
        private static void BuildCustomers()
        {
            var utility = Singleton<PropertyUtility>.Instance;
            (string Id, string First, string Last, bool Unlocked, EDay Day, string[] Likes, (EDrugType, float)[] Affinities, Vector3 At)[] people =
            {
                ("sam_carter", "Sam", "Carter", true, EDay.Monday, new[] { "calming", "euphoric" }, new[] { (EDrugType.Marijuana, 0.4f), (EDrugType.Cocaine, 0.6f), (EDrugType.Methamphetamine, -0.2f) }, new Vector3(5f, 0f, 2f)),
                ("dana_price", "Dana", "Price", true, EDay.Wednesday, new[] { "energizing", "focused" }, new[] { (EDrugType.Cocaine, 0.8f), (EDrugType.Methamphetamine, 0.3f) }, new Vector3(-4f, 0f, 6f)),
                ("lee_moss", "Lee", "Moss", true, EDay.Friday, new[] { "sedating", "foggy" }, new[] { (EDrugType.Marijuana, 0.7f), (EDrugType.Shrooms, 0.5f), (EDrugType.Cocaine, 0.2f) }, new Vector3(8f, 0f, -5f)),
                ("pat_quinn", "Pat", "Quinn", false, EDay.Saturday, new[] { "euphoric", "sedating" }, new[] { (EDrugType.Cocaine, 0.3f), (EDrugType.Marijuana, 0.2f) }, new Vector3(-10f, 0f, -8f)),
            };
            foreach (var person in people)
            {
                var npc = NPC.Create<NPC>(person.Id, person.First, person.Last, person.At);
                npc.Region = EMapRegion.Northtown;
                var data = ScriptableObject.CreateInstance<CustomerData>();
                data.name = person.First + "'s data";
                data.PreferredOrderDay = person.Day;
                foreach (var like in person.Likes)
                {
                    data.PreferredProperties.Add(utility.AllProperties.First(e => e.ID == like));
                }

                foreach (var (type, affinity) in person.Affinities)
                {
                    data.DefaultAffinityData.ProductAffinities.Add(new ProductTypeAffinity { DrugType = type, Affinity = affinity });
                }

                Customer.Attach(npc, data, person.Unlocked);
            }
        }

        /// <summary>Oscar's Store, selling the stations, and the Gas-Mart, selling supplies.</summary>
        private static void BuildShops()
        {
            var oscar = ShopInterface.Build(OscarsStore);
            foreach (var id in new[] { "chemistrystation", "mixingstation", "packagingstation", "dryingrack", "plasticpot" })
            {
                oscar.Listings.Add(Listing(id, false));
            }

            var gasMart = ShopInterface.Build(GasMart);
            foreach (var id in new[] { "pseudo", "acid", "phosphorus", "cuke", "baggie", "jar", "cocaseed" })
            {
                gasMart.Listings.Add(Listing(id, true));
            }
        }

        private static ShopListing Listing(string id, bool delivered)
        {
            var item = (StorableItemDefinition)Registry.GetItem(id);
            return new ShopListing { name = item.Name, Item = item, CanBeDelivered = delivered, RestockRate = 1f };
        }

        /// <summary>Clears what belongs to the scene: its objects go with the scene change, and the game's static lists of them are emptied.</summary>
        public static void UnloadScene()
        {
            UnityEngine.SceneManagement.SceneManager.LoadScene("Main");
            NPCManager.NPCRegistry.Clear();
            Customer.UnlockedCustomers.Clear();
            Customer.LockedCustomers.Clear();
            ShopInterface.AllShops.Clear();
            Player.PlayerList.Clear();
            Player.Local = null;
            ProductManager.DiscoveredProducts.Clear();
            ProductManager.ListedProducts.Clear();
        }
    }
}
