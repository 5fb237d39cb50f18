/*
 * Registers a line of custom ingredients, six opioid products, chemistry-station recipes and
 * larger stack sizes with the game through S1API, then watches the hotbar to mark those products
 * as discovered. RegisterAll runs the registration as an ordered chain of steps, and Step isolates
 * each one, so an exception is logged and the next step still runs. The order matters:
 * RegisterRecipes reads the product fields that RegisterProducts fills, and FitStacks reads the
 * LargestBatch table that RegisterRecipes fills. Three flags stop the ingredient, product and
 * recipe halves from repeating once they have finished. The discovery half shares discoveryActive,
 * nextDiscoveryCheck and the seen set: ResetDiscovery clears them, StartDiscovery opens the gate,
 * DiscoveryTick polls the hotbar, and Seen hands new opioid IDs to Discover.
 */
namespace OpioidMod
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using OpioidMod.Systems;
    using OpioidMod.Visuals;
    using S1API.Console;
    using S1API.Leveling;
    using S1API.Items;
    using S1API.Items.Quality;
    using S1API.Items.Storable;
    using S1API.Properties;
    using S1API.Properties.Interfaces;
    using S1API.Stations;
    using S1API.Products;
    using UnityEngine;
    using Il2CppFishNet;

    /// <summary>
    /// Registers the opioid line: its ingredients, products, machines and recipes, and marks each
    /// opioid as discovered once the player gets it.
    /// </summary>
    internal static class Content
    {
        // The brown, gritty tint for cut-rate ingredients.
        public static readonly Color CutRateTint = new Color(0.62f, 0.56f, 0.5f);
        /// <summary>The golden tint for pharma-grade ingredients.</summary>
        public static readonly Color PharmaGradeTint = new Color(1f, 0.86f, 0.45f);

        /// <summary>The lilac tint for Purifying Agent.</summary>
        public static readonly Color PurifierTint = new Color(0.72f, 0.55f, 0.95f);

        // The registered opioids.
        public static CustomProductDefinition Morphine;
        public static CustomProductDefinition Heroin;
        public static CustomProductDefinition Oxycodone;
        public static CustomProductDefinition Percocet;
        public static CustomProductDefinition Fentanyl;
        public static CustomProductDefinition LacedHeroin;

        // Idempotency: each half-registration runs once per game session.
        private static bool ingredientsDone, productsDone, recipesDone;

        /// <summary>
        /// Each step runs on its own, not inside one try, so one failure (an icon, a machine, a
        /// recipe) logs its name and the rest still register.
        /// </summary>
        public static void RegisterAll()
        {
            // Later steps depend on earlier ones: recipes need the products, shared recipes and
            // stack sizes need the recipes, so moving a line can make a later step throw or do
            // nothing.
            Step("ingredients", RegisterIngredients);
            Step("products", RegisterProducts);
            Step("product inputs", Machines.ProductInputs.Prepare);
            Step("poppy seeds", Growing.RegisterSeed);
            Step("Narcan", Narcan.Register);
            Step("machines", Machines.Machines.Register);
            // RegisterRecipes throws when any product field is still null, so if the products step
            // failed, this step only logs and no recipe exists.
            Step("recipes", RegisterRecipes);
            Step("shared recipes", Machines.Machines.ShareRecipes);
            // FitStacks walks LargestBatch, which RegisterRecipes fills near its end; if that step
            // threw before then, the table is empty and no stack size changes.
            Step("stack sizes", FitStacks);
            Step("icons", Looks.TryMakeIcons);
        }

        /// <summary>
        /// The exception is swallowed after logging and nothing is retried, so the failed step
        /// stays undone until RegisterAll is called again.
        /// </summary>
        private static void Step(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // Interpolating the exception writes its full text, stack trace included, not just
                // the message.
                Log.Error($"Could not register {what}: {ex}");
            }
        }

        /// <summary>
        /// The rank a setting names, at tier 1; the settings fall back to the given rank when the
        /// name is unusable.
        /// </summary>
        public static FullRank? RankFor(string settingKey, Rank fallback)
        {
            // The return type is nullable so the result fits Ingredient's rank parameter next to
            // rank: null, but this method never returns null itself.
            return new FullRank(Cfg.RankSetting(settingKey, fallback), 1);
        }

        /// <summary>Creates the ingredient items (clones of the base game's, own name and icon).</summary>
        private static void RegisterIngredients()
        {
            // The flag is set only on the last line, so if anything here throws, a later call
            // starts again from the top; Ingredient and QualityIngredient then skip the IDs that
            // already exist.
            if (ingredientsDone) return;

            // Morphine line, no rank needed.
            Ingredient("opioidmod_poppypods", "pseudo",
                "Dried Poppy Pods",
                "Old stock from Doc. They work like Opium Poppy in the Botanical Processor, but Doc doesn't sell them any more: grow your own.",
                Cfg.Price(Cfg.PoppyPodsPrice, 40f, 999f), rank: null);
            // The second argument is a base-game item ID to clone ("pseudo", "acid" or
            // "phosphorus"); the clone then gets its own ID, name, description, price and rank,
            // and keeps everything else from the template.
            Ingredient("opioidmod_dreamsyrup", "acid",
                "Botanical Processing Agent",
                "Doc's own blend. Goes into the Botanical Processor with the poppies.",
                Cfg.Price(Cfg.DreamSyrupPrice, 60f, 999f), rank: null);
            // In the morphine group only this agent carries a rank, read from the HeroinLineRank
            // setting, so the refining step unlocks later than extraction.
            Ingredient("opioidmod_hollowsalts", "phosphorus",
                "Refinery Processing Agent",
                "Grey crystals for the Industrial Refinery. Refines morphine into a heroin batch.",
                Cfg.Price(Cfg.HollowSaltsPrice, 80f, 999f), RankFor("HeroinLineRank", Rank.Bagman));

            // Oxycodone line, Enforcer.
            Ingredient("opioidmod_pharmabase", "pseudo",
                "Pharmaceutical Base",
                "The base for tablet production. Mix it with Tablet Filler in the Pharmaceutical Mixer.",
                Cfg.ItemPrice("PharmaBasePrice", 150f), RankFor("OxyLineRank", Rank.Enforcer));
            // The filler reads the same OxyLineRank setting as the standard base, so both inputs
            // of the mixer recipe unlock together.
            Ingredient("opioidmod_tabletfiller", "phosphorus",
                "Tablet Filler",
                "Bulks out a tablet blend so it presses cleanly.",
                Cfg.ItemPrice("TabletFillerPrice", 35f), RankFor("OxyLineRank", Rank.Enforcer));

            // Percocet line, Shot Caller.
            Ingredient("opioidmod_acetaminophen", "phosphorus",
                "Acetaminophen Component",
                "Combined with Oxycodone Tablets in the Combination Formulation Machine to make Percocet.",
                Cfg.ItemPrice("AcetaminophenPrice", 50f), RankFor("PercocetLineRank", Rank.ShotCaller));

            // Fentanyl line, Block Boss.
            Ingredient("opioidmod_syntheticfeedstock", "acid",
                "Synthetic Feedstock",
                "Expensive laboratory feedstock for the Industrial Laboratory.",
                Cfg.ItemPrice("SyntheticFeedstockPrice", 600f), RankFor("FentanylLineRank", Rank.BlockBoss));
            // Feedstock and agent share FentanylLineRank, so the laboratory's two inputs unlock
            // together.
            Ingredient("opioidmod_syntheticagent", "acid",
                "Synthetic Processing Agent",
                "Goes into the Industrial Laboratory with the feedstock.",
                Cfg.ItemPrice("SyntheticAgentPrice", 450f), RankFor("FentanylLineRank", Rank.BlockBoss));

            // Quality-series ingredients. The pharma-grade base comes on rank ahead of the
            // pharma-grade feedstock.
            Ingredient("opioidmod_pharmabase_low", "pseudo",
                "Cut-Rate Pharmaceutical Base",
                "Doc's cheapest base. Tablets made from it come out Poor quality.",
                Cfg.ItemPrice("PharmaBaseLowPrice", 90f), RankFor("OxyLineRank", Rank.Enforcer));
            // The pharma-grade base reads its own PharmaGradeBaseRank setting instead of
            // OxyLineRank, so it can unlock separately from the standard and cut-rate bases.
            Ingredient("opioidmod_pharmabase_high", "pseudo",
                "Pharma-Grade Pharmaceutical Base",
                "The real thing, straight from a hospital supplier. Tablets made from it come out Premium quality.",
                Cfg.ItemPrice("PharmaBaseHighPrice", 300f), RankFor("PharmaGradeBaseRank", Rank.ShotCaller));

            // The defaults place cut-rate, standard and pharma-grade feedstock at 360, 600 and
            // 1200.
            Ingredient("opioidmod_syntheticfeedstock_low", "acid",
                "Cut-Rate Synthetic Feedstock",
                "Doc's cheapest feedstock. Fentanyl made from it comes out Poor quality.",
                Cfg.ItemPrice("SyntheticFeedstockLowPrice", 360f), RankFor("FentanylLineRank", Rank.BlockBoss));
            // This price is read with Cfg.Number and explicit bounds of 1 to 9999 instead of
            // Cfg.ItemPrice, and its rank comes from PharmaGradeFeedstockRank.
            Ingredient("opioidmod_syntheticfeedstock_high", "acid",
                "Pharma-Grade Synthetic Feedstock",
                "Laboratory-certified feedstock. Fentanyl made from it comes out Premium quality.",
                Cfg.Number("SyntheticFeedstockHighPrice", 1200f, 1f, 9999f),
                RankFor("PharmaGradeFeedstockRank", Rank.Underlord));

            // Purifying Agent costs more than Botanical Processing Agent (60) and Refinery
            // Processing Agent (80): it has to be worth running product through a Station to
            // improve its quality, not a cheap consumable.
            Ingredient("opioidmod_purifyingagent", "acid",
                "Purifying Agent",
                "Takes any opioid up one quality tier. Load it into the Pharmaceutical Finishing Station " +
                "with unpackaged product and run the purification program.",
                Cfg.ItemPrice("PurifyingAgentPrice", 150f), rank: null);

            // Quality-series intermediates: the output of one machine program and the input of the
            // next. Created through QualityItemCreator, cloned from the base game's "pseudo".
            QualityIngredient("opioidmod_opiumpoppy", "Opium Poppy",
                "Ripe poppy pods, fresh from your own plants. Load them into the Botanical Processor.", 30f);
            // Intermediates have prices fixed in code (30, 250, 700 and 300) rather than read from
            // settings, and no rank requirement.
            QualityIngredient("opioidmod_botanicalextract", "Botanical Extract",
                "An amber batch from the Botanical Processor. Finish it at the Pharmaceutical Finishing Station.", 250f);
            QualityIngredient("opioidmod_refinedbatch", "Refined Batch",
                "A dark batch from the Industrial Refinery. Finish it at the Pharmaceutical Finishing Station to get heroin.", 700f);
            QualityIngredient("opioidmod_tabletblend", "Tablet Blend",
                "A blended powder from the Pharmaceutical Mixer, ready for the Tablet Press.", 300f);

            // Looks: a model and a tint for each ingredient.
            Looks.ApplyIngredient("opioidmod_poppypods", "Dried Poppy Pods", Models.DriedPods, new Color(0.75f, 0.66f, 0.46f));
            Looks.ApplyIngredient("opioidmod_dreamsyrup", "Botanical Processing Agent", Models.BotanicalAgent, new Color(0.45f, 0.72f, 0.42f));
            Looks.ApplyIngredient("opioidmod_hollowsalts", "Refinery Processing Agent", Models.RefineryAgent, new Color(0.66f, 0.7f, 0.78f));
            Looks.ApplyIngredient("opioidmod_pharmabase", "Pharmaceutical Base", Models.PharmaBase, new Color(0.9f, 0.92f, 0.96f));
            Looks.ApplyIngredient("opioidmod_tabletfiller", "Tablet Filler", Models.TabletFiller, new Color(0.9f, 0.88f, 0.8f));
            Looks.ApplyIngredient("opioidmod_acetaminophen", "Acetaminophen Component", Models.Acetaminophen, new Color(0.95f, 0.85f, 0.85f));
            Looks.ApplyIngredient("opioidmod_syntheticfeedstock", "Synthetic Feedstock", Models.SyntheticFeedstock, new Color(0.7f, 0.74f, 0.78f));
            Looks.ApplyIngredient("opioidmod_syntheticagent", "Synthetic Processing Agent", Models.SyntheticAgent, new Color(0.4f, 0.85f, 0.95f));

            // Quality tiers: the cut-rate and pharma-grade ingredients recolor the base models.
            // The cut-rate and pharma-grade items reuse the base item's model factory through
            // Tinted, so each build gets a fresh recolored copy and the shared base model is left
            // unchanged.
            Looks.ApplyIngredient("opioidmod_pharmabase_low", "Cut-Rate Pharmaceutical Base",
                Tinted(Models.PharmaBase, CutRateTint), CutRateTint);
            // Tinted is called once per item, so each tier gets its own factory. The tint is
            // passed twice: once inside the factory to recolor the model, and once as
            // ApplyIngredient's own color argument.
            Looks.ApplyIngredient("opioidmod_pharmabase_high", "Pharma-Grade Pharmaceutical Base",
                Tinted(Models.PharmaBase, PharmaGradeTint), PharmaGradeTint);

            Looks.ApplyIngredient("opioidmod_syntheticfeedstock_low", "Cut-Rate Synthetic Feedstock",
                Tinted(Models.SyntheticFeedstock, CutRateTint), CutRateTint);
            Looks.ApplyIngredient("opioidmod_syntheticfeedstock_high", "Pharma-Grade Synthetic Feedstock",
                Tinted(Models.SyntheticFeedstock, PharmaGradeTint), PharmaGradeTint);

            Looks.ApplyIngredient("opioidmod_purifyingagent", "Purifying Agent",
                Models.PurifyingAgent, PurifierTint);

            // Opium Poppy also gets its hanging model for the drying rack.
            Looks.ApplyIngredient("opioidmod_opiumpoppy", "Opium Poppy",
                Models.PoppyPods, new Color(0.56f, 0.7f, 0.45f));
            // Only Opium Poppy gets a drying-rack hanging model; the last argument is the name
            // given to that model.
            RackHanging.Setup("opioidmod_opiumpoppy", "Opium Poppy", "OpioidMod_OpiumPoppy_Model");
            Looks.ApplyIngredient("opioidmod_botanicalextract", "Botanical Extract",
                Models.BotanicalExtract, new Color(0.86f, 0.6f, 0.28f));
            Looks.ApplyIngredient("opioidmod_refinedbatch", "Refined Batch",
                Models.RefinedBatch, new Color(0.62f, 0.44f, 0.3f));
            Looks.ApplyIngredient("opioidmod_tabletblend", "Tablet Blend",
                Models.TabletBlend, new Color(0.95f, 0.95f, 0.97f));

            // Console aliases map a short name to an item ID. Ingredient IDs use an underscore
            // after "opioidmod", while product IDs use a colon, and Seen relies on that
            // difference. Two names can point at the same ID, as botanicalagent and dreamsyrup do.
            ConsoleItemAliases.Register("poppypods", "opioidmod_poppypods");
            ConsoleItemAliases.Register("dreamsyrup", "opioidmod_dreamsyrup");
            ConsoleItemAliases.Register("hollowsalts", "opioidmod_hollowsalts");
            ConsoleItemAliases.Register("botanicalagent", "opioidmod_dreamsyrup");
            ConsoleItemAliases.Register("refineryagent", "opioidmod_hollowsalts");

            // Quality-series aliases: every intermediate and ingredient, plus short names for the
            // cut-rate and pharma-grade pairs.
            ConsoleItemAliases.Register("opiumpoppy", "opioidmod_opiumpoppy");
            ConsoleItemAliases.Register("botanicalextract", "opioidmod_botanicalextract");
            ConsoleItemAliases.Register("pharmabase", "opioidmod_pharmabase");
            ConsoleItemAliases.Register("tabletfiller", "opioidmod_tabletfiller");
            ConsoleItemAliases.Register("acetaminophen", "opioidmod_acetaminophen");
            ConsoleItemAliases.Register("syntheticfeedstock", "opioidmod_syntheticfeedstock");
            ConsoleItemAliases.Register("syntheticagent", "opioidmod_syntheticagent");
            ConsoleItemAliases.Register("refinedbatch", "opioidmod_refinedbatch");
            ConsoleItemAliases.Register("tabletblend", "opioidmod_tabletblend");
            ConsoleItemAliases.Register("cutratebase", "opioidmod_pharmabase_low");
            ConsoleItemAliases.Register("pharmagradebase", "opioidmod_pharmabase_high");
            ConsoleItemAliases.Register("cutratefeedstock", "opioidmod_syntheticfeedstock_low");
            ConsoleItemAliases.Register("pharmagradefeedstock", "opioidmod_syntheticfeedstock_high");
            ConsoleItemAliases.Register("purifyingagent", "opioidmod_purifyingagent");

            // Reached only when every call above returned normally.
            ingredientsDone = true;
        }

        /// <summary>Recolors a freshly-created model: see <see cref="Looks.ApplyIngredient"/>.</summary>
        internal static Func<GameObject> Tinted(Func<GameObject> makeModel, Color tint)
        {
            // A factory is returned rather than a model: makeModel runs again each time the
            // returned delegate is invoked, and only that fresh result is recolored.
            return () =>
            {
                GameObject model = makeModel();
                VisualKit.Recolor(model, tint);
                return model;
            };
        }

        private static void Ingredient(string id, string template,
            string name, string description, float price, FullRank? rank = null)
        {
            // An existing definition is left exactly as it is, so changed settings do not update
            // the name or price of an item that is already defined.
            if (ItemManager.GetDefinition(id) != null) return;

            // The chain is built and registered in one pass; the rank is null for items with no
            // unlock requirement.
            ItemCreator.CloneFrom(template)
                .WithBasicInfo(id, name, description, ItemCategory.Ingredient)
                .WithPricing(price, 0.5f)
                .WithRequiredRank(rank)
                .Build();

            Log.Msg($"Registered ingredient {name} ({id}).");
        }

        /// <summary>A quality-series ingredient: <see cref="QualityItemCreator"/> instead of the plain <see cref="ItemCreator"/>.</summary>
        private static void QualityIngredient(string id, string name, string description, float price)
        {
            if (ItemManager.GetDefinition(id) != null) return;

            // Every intermediate clones "pseudo" and passes a null rank, so none of them waits on
            // player level.
            QualityItemCreator.CloneFrom("pseudo")
                .WithBasicInfo(id, name, description, ItemCategory.Ingredient)
                .WithPricing(price, 0.5f)
                .WithRequiredRank(null)
                .Build();

            Log.Msg($"Registered ingredient {name} ({id}).");
        }

        /// <summary>
        /// The product path: each opioid is a custom product that borrows the base game's cocaine
        /// representations. Throws when cocaine or every packaging is not available yet.
        /// </summary>
        private static void RegisterProducts()
        {
            // As in RegisterIngredients, the flag is set only after everything succeeds; a throw
            // below leaves it false so a later RegisterAll can try again.
            if (productsDone) return;

            // The as cast yields null both when the item is missing and when it is not a product
            // definition; either case throws so Step logs it.
            ProductDefinition template = ItemManager.GetDefinition("cocaine") as ProductDefinition;
            if (template == null)
                throw new InvalidOperationException("The base-game product 'cocaine' is not available yet.");

            // Baggie, jar and brick, whichever of them exist.
            PackagingDefinition[] packaging = new[] { "baggie", "jar", "brick" }
                .Select(ProductPopulator.GetPackaging)
                .Where(p => p != null)
                .Select(p => p!)
                .ToArray();
            // The extra Select(p => p!) only changes the nullable annotation. Any subset of the
            // three packagings is accepted; only an empty result throws.
            if (packaging.Length == 0)
                throw new InvalidOperationException("No packaging (baggie, jar, brick) is available yet.");

            // The category: cocaine when the settings ask for it, otherwise heroin.
            DrugType drugType = string.Equals(Cfg.DrugCategory.Value?.Trim(), "Cocaine", StringComparison.OrdinalIgnoreCase)
                ? DrugType.Cocaine
                : DrugType.Heroin;

            // Our own product kind, compatible with that category.
            ProductKind kind = new ProductKindBuilder("opioidmod:opioid")
                .WithCompatibilityDrugType(drugType)
                .Build();

            // The custom effects must exist before they can be granted.
            try
            {
                // This failure is caught here rather than left to Step, so the products still
                // register and fall back to base-game effects.
                Effects.FxCatalog.Register(drugType);
            }
            catch (Exception ex)
            {
                Log.Error($"Could not register the custom effects, so the products keep the base-game ones: {ex}");
            }
            // custom is true only when the setting is on and the catalog reports Ready. A failed
            // Register above therefore forces base-game effects even with the setting on.
            bool custom = Cfg.CustomEffects.Value && Effects.FxCatalog.Ready;
            // Publishes the decision so other code can tell which effect set the products were
            // built with.
            Effects.FxCatalog.InUse = custom;

            // Looks before products.
            Looks.RegisterDrug("opioidmod:morphine", "Morphine", DrugLook.Morphine);
            Looks.RegisterDrug("opioidmod:heroin", "Heroin", DrugLook.Heroin);
            Looks.RegisterDrug("opioidmod:fentanyl", "Fentanyl", DrugLook.Fentanyl);
            Looks.RegisterDrug("opioidmod:lacedheroin", "Laced Heroin", DrugLook.LacedHeroin);
            Looks.RegisterDrug("opioidmod:oxycodone", "Oxycodone Tablets", DrugLook.Oxycodone);
            Looks.RegisterDrug("opioidmod:percocet", "Percocet", DrugLook.Percocet);

            // Morphine and Heroin read prices and addictiveness through dedicated setting fields;
            // the other four use string-keyed settings, with addictiveness bounded to 0 to 1.
            Morphine = Product(kind, template, packaging, "opioidmod:morphine", "Morphine",
                "A heavy, sleepy painkiller. Customers come back for more.",
                Cfg.Price(Cfg.MorphinePrice, 90f, 999f), Cfg.Addictiveness(Cfg.MorphineAddictiveness, 0.55f),
                Effect("opioidmod:morphine", new PropertyBase[] { Property.Sedating, Property.Calming }, ref custom));
            Heroin = Product(kind, template, packaging, "opioidmod:heroin", "Heroin",
                "Refined from morphine. Potent and very hard to quit.",
                Cfg.Price(Cfg.HeroinPrice, 180f, 999f), Cfg.Addictiveness(Cfg.HeroinAddictiveness, 0.75f),
                Effect("opioidmod:heroin", new PropertyBase[] { Property.Sedating, Property.Euphoric }, ref custom));
            Oxycodone = Product(kind, template, packaging, "opioidmod:oxycodone", "Oxycodone Tablets",
                "Pressed pharmaceutical tablets. Customers call them Oxy.",
                Cfg.ItemPrice("OxycodonePrice", 110f), Cfg.Number("OxycodoneAddictiveness", 0.6f, 0f, 1f),
                Effect("opioidmod:oxycodone", new PropertyBase[] { Property.Euphoric, Property.Calming }, ref custom));
            Percocet = Product(kind, template, packaging, "opioidmod:percocet", "Percocet",
                "Oxycodone combined with acetaminophen. The mildest opioid on the street: Percs.",
                Cfg.ItemPrice("PercocetPrice", 80f), Cfg.Number("PercocetAddictiveness", 0.45f, 0f, 1f),
                Effect("opioidmod:percocet", new PropertyBase[] { Property.Calming }, ref custom));
            Fentanyl = Product(kind, template, packaging, "opioidmod:fentanyl", "Fentanyl",
                "Synthetic and extremely potent. A real overdose risk; keep Narcan handy.",
                Cfg.ItemPrice("FentanylPrice", 300f), Cfg.Number("FentanylAddictiveness", 0.9f, 0f, 1f),
                Effect("opioidmod:fentanyl", new PropertyBase[] { Property.Sedating, Property.Euphoric, Property.Foggy }, ref custom));
            LacedHeroin = Product(kind, template, packaging, "opioidmod:lacedheroin", "Laced Heroin",
                "Heroin cut with fentanyl. Stronger, pricier, and far more likely to put someone down.",
                Cfg.ItemPrice("LacedHeroinPrice", 260f), Cfg.Number("LacedHeroinAddictiveness", 0.9f, 0f, 1f),
                Effect("opioidmod:lacedheroin", new PropertyBase[] { Property.Sedating, Property.Euphoric, Property.Foggy }, ref custom));

            // Oxycodone and percocet each get two aliases; every alias points at a colon-style
            // product ID.
            ConsoleItemAliases.Register("morphine", "opioidmod:morphine");
            ConsoleItemAliases.Register("heroin", "opioidmod:heroin");
            ConsoleItemAliases.Register("oxy", "opioidmod:oxycodone");
            ConsoleItemAliases.Register("oxycodone", "opioidmod:oxycodone");
            ConsoleItemAliases.Register("percocet", "opioidmod:percocet");
            ConsoleItemAliases.Register("percs", "opioidmod:percocet");
            ConsoleItemAliases.Register("fentanyl", "opioidmod:fentanyl");
            ConsoleItemAliases.Register("lacedheroin", "opioidmod:lacedheroin");

            Log.Msg($"Registered morphine, heroin, oxycodone, percocet, fentanyl and laced heroin " +
                    $"(category {drugType}, packaging: {string.Join(", ", packaging.Select(p => p.ID))}).");
            // The fallback message tells the two reasons apart by checking the setting again: on
            // means the catalog failed, off means it was never wanted.
            Log.Msg(custom ? "The opioids use the custom effects (six each)."
                           : "The opioids use the base-game effects (" +
                             (Cfg.CustomEffects.Value ? "the custom ones failed to register" : "CustomEffects is off") + ").");

            productsDone = true;
        }

        /// <summary>
        /// Registers one opioid with its price, addictiveness, effects and packaging, and the
        /// effect durations from the settings when they are set.
        /// </summary>
        private static CustomProductDefinition Product(ProductKind kind, ProductDefinition template,
            PackagingDefinition[] packaging, string id, string name, string description,
            float price, float addictiveness, params PropertyBase[] effects)
        {
            // The params effects array becomes the product's properties. Default quality is
            // Standard, and the legal status is the same for all six.
            CustomProductDefinitionBuilder builder = CustomProductItemCreator.CreateBuilder(id, kind)
                .WithName(name)
                .WithDescription(description)
                .WithProductPrice(price)
                .WithProperties(effects)
                .WithLegalStatus(LegalStatus.ControlledSubstance)
                .WithBaseAddictiveness(addictiveness)
                .WithDefaultQuality(S1API.Items.Quality.Quality.Standard)
                .WithValidPackaging(packaging)
                // Borrows cocaine's representations.
                .WithRepresentationsFrom(template);
            (int player, int npc)? durations = EffectDurations();
            // Effect durations are overridden only when EffectDurations returns a pair; otherwise
            // the builder keeps its own default.
            if (durations.HasValue)
                builder = builder.WithEffectDurations(durations.Value.player, durations.Value.npc);
            return builder.Build();
        }

        /// <summary>
        /// How long the effect lasts, from the settings: 0 takes the game's own cocaine length for
        /// that side, and with both at 0 the builder's default is kept.
        /// </summary>
        private static (int, int)? EffectDurations()
        {
            // Both settings are bounded to 0 to 3600 seconds, and 0 means unset.
            int player = Cfg.Count("PlayerEffectSeconds", 0, 0, 3600);
            int npc = Cfg.Count("NpcEffectSeconds", 0, 0, 3600);
            // Example: both at 0 returns null, so no override happens at all.
            if (player <= 0 && npc <= 0) return null;

            // Example: player 120, npc 0 reads cocaine's NPC length and returns (120, that
            // length).
            if (player <= 0 || npc <= 0)
            {
                // This reads the game's own registry directly and casts to the game's product
                // definition, because the S1API wrapper used elsewhere does not expose these two
                // duration fields.
                Il2CppScheduleOne.Product.ProductDefinition cocaine =
                    Il2CppScheduleOne.Registry.GetItem("cocaine")?.TryCast<Il2CppScheduleOne.Product.ProductDefinition>();
                if (cocaine == null)
                {
                    Log.Warning("Couldn't read the game's own effect lengths, so " +
                                "PlayerEffectSeconds/NpcEffectSeconds need both set; using the game's lengths.");
                    // Without cocaine the one value that was set is dropped too, and both sides
                    // keep the builder's default.
                    return null;
                }
                if (player <= 0) player = cocaine.PlayerEffectDuration;
                if (npc <= 0) npc = cocaine.NPCEffectDuration;
            }
            return (player, npc);
        }

        /// <summary>Every registered opioid.</summary>
        public static IEnumerable<CustomProductDefinition> AllProducts()
        {
            // The order is fixed. Products that failed or are not yet registered are null and
            // skipped, so before RegisterProducts this yields nothing.
            foreach (CustomProductDefinition product in new[] { Morphine, Heroin, Oxycodone, Percocet, Fentanyl, LacedHeroin })
                if (product != null)
                    yield return product;
        }

        /// <summary>Marks morphine and heroin as discovered.</summary>
        public static void DiscoverProducts()
        {
            // Only these two are discovered here; the other four wait for Seen to find them in the
            // hotbar.
            Discover("opioidmod:morphine");
            Discover("opioidmod:heroin");
        }

        /// <summary>A fresh run: discovery is off and nothing has been seen.</summary>
        public static void ResetDiscovery()
        {
            // Clearing seen lets each opioid be discovered again in the new run.
            // nextDiscoveryCheck is not reset here.
            discoveryActive = false;
            seen.Clear();
        }

        /// <summary>Turns discovery on: from now on, opioids seen in the hotbar get discovered.</summary>
        public static void StartDiscovery()
        {
            discoveryActive = true;
        }

        public static void Seen(string itemId)
        {
            // The checks run cheapest first: gate, null from an empty slot, then IDs already
            // handled this run.
            if (!discoveryActive || itemId == null || seen.Contains(itemId)) return;
            // Ingredient IDs start with "opioidmod_" and fail this test, so only colon-style
            // product IDs go further.
            if (!itemId.StartsWith("opioidmod:", StringComparison.OrdinalIgnoreCase)) return;
            // Only the host discovers.
            if (!InstanceFinder.IsServer) return;
            // The ID is recorded before Discover runs, so an ID that fails to discover is not
            // tried again until ResetDiscovery.
            seen.Add(itemId);
            Discover(itemId);
        }

        /// <summary>Checks the hotbar every three seconds while discovery is on.</summary>
        public static void DiscoveryTick()
        {
            // Unscaled time keeps the interval in real seconds even when game time is slowed or
            // paused. Example: a check at 10.0 schedules the next one for 13.0.
            if (!discoveryActive || UnityEngine.Time.unscaledTime < nextDiscoveryCheck) return;
            nextDiscoveryCheck = UnityEngine.Time.unscaledTime + 3f;

            // The inventory singleton can be missing, for example before the local player exists;
            // the null-conditional chain then returns null and the tick does nothing.
            var slots = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerInventory>.Instance?.hotbarSlots;
            if (slots == null) return;
            // Empty slots pass null to Seen, which returns at once.
            for (int i = 0; i < slots.Count; i++)
                Seen(slots[i]?.ItemInstance?.ID);
        }

        /// <summary>Discovers one of the opioids, unless it already is.</summary>
        public static void Discover(string productId)
        {
            // The match is case-insensitive and only covers registered opioids, so unknown or
            // not-yet-registered IDs return quietly.
            CustomProductDefinition product = AllProducts()
                .FirstOrDefault(p => string.Equals(p.ID, productId, StringComparison.OrdinalIgnoreCase));
            if (product == null) return;

            try
            {
                // Checking the discovered list first stops a product from being discovered and
                // logged twice.
                if (!ProductManager.DiscoveredProducts.Any(p => string.Equals(p.ID, product.ID, StringComparison.OrdinalIgnoreCase)))
                {
                    product.Discover(false);
                    Log.Msg("Discovered " + product.Name + ".");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a discovery failure never breaks
                // DiscoveryTick or the caller.
                Log.Error($"Could not discover {product.Name}: {ex}");
            }
        }

        /// <summary>
        /// While false, both DiscoveryTick and Seen return at once.
        /// </summary>
        private static bool discoveryActive;
        /// <summary>
        /// The next poll time, in unscaled seconds. It starts at 0, so the first tick after
        /// StartDiscovery checks at once.
        /// </summary>
        private static float nextDiscoveryCheck;
        /// <summary>
        /// Case-insensitive, so IDs differing only in letter case count once.
        /// </summary>
        private static readonly HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The machine programs: extraction, finishing, refining, tablet formulation and pressing,
        /// combination, the laboratory, purification and the two shortcut recipes.
        /// </summary>
        private static void RegisterRecipes()
        {
            if (recipesDone) return;

            // Every recipe names these products by ID, so the whole method is refused unless all
            // six exist.
            if (Morphine == null || Heroin == null || Oxycodone == null || Percocet == null || Fentanyl == null || LacedHeroin == null)
                throw new InvalidOperationException("Products were not registered, so the recipes were skipped.");

            // Either grown Opium Poppy or old Dried Poppy Pods can fill the two-unit slot in
            // extraction and both shortcuts.
            string[] pods = { "opioidmod_opiumpoppy", "opioidmod_poppypods" };
            // These per-batch yields serve both the finishing recipe and the matching shortcut,
            // and are also written to LargestBatch.
            int morphinePerBatch = Cfg.Whole(Cfg.MorphineUnitsPerCook, 1, 20, 10);
            int heroinPerBatch = Cfg.Whole(Cfg.HeroinUnitsPerCook, 1, 20, 8);
            // Only titles of recipes that registered without throwing go here, so the summary log
            // counts real successes.
            List<string> registered = new List<string>();

            // One recipe; a failure logs and the rest still register.
            void Recipe(string id, string title, int minutes, Color liquid, Action<ChemistryStationRecipeBuilder> configure)
            {
                // Each recipe has its own try, so one bad recipe logs its title and ID and the
                // rest still register. Only the message is logged, not the stack trace.
                try
                {
                    ChemistryStationRecipes.CreateAndRegister(b =>
                    {
                        // Shared fields are set before configure runs, so each call below only
                        // adds its temperature, ingredients and product.
                        b.WithRecipeId(id).WithTitle(title).WithCookTimeMinutes(minutes).WithFinalLiquidColor(liquid);
                        configure(b);
                    });
                    registered.Add(title);
                }
                catch (Exception ex)
                {
                    Log.Error($"Recipe {title} ({id}) failed: {ex.Message}");
                }
            }

            // The chain starts here: 2 pods and 1 processing agent make 1 Botanical Extract, which
            // the next recipe turns into a morphine batch.
            Recipe("opioidmod:extract-processor", "Botanical Extraction", Cfg.Whole(Cfg.ProcessorMinutes, 1, 1440, 120),
                new Color(0.82f, 0.55f, 0.18f),
                b => b.WithIngredientOptions(pods, 2).WithIngredient("opioidmod_dreamsyrup", 1).WithProduct("opioidmod_botanicalextract", 1));
            Recipe("opioidmod:morphine-finishing", "Morphine", Cfg.Whole(Cfg.FinishingMinutes, 1, 1440, 120),
                new Color(0.95f, 0.9f, 0.77f),
                b => b.WithIngredient("opioidmod_botanicalextract", 1).WithProduct("opioidmod:morphine", morphinePerBatch));
            // Heroin costs morphine: 5 morphine and 1 refinery agent make 1 Refined Batch, and
            // finishing that batch yields heroinPerBatch heroin.
            Recipe("opioidmod:refined-refinery", "Refinement", Cfg.Minutes("RefineryMinutes", 180),
                new Color(0.5f, 0.32f, 0.18f),
                b => b.WithIngredient("opioidmod:morphine", 5).WithIngredient("opioidmod_hollowsalts", 1).WithProduct("opioidmod_refinedbatch", 1));
            Recipe("opioidmod:heroin-finishing", "Heroin", Cfg.Minutes("HeroinFinishingMinutes", 120),
                new Color(0.58f, 0.4f, 0.24f),
                b => b.WithIngredient("opioidmod_refinedbatch", 1).WithProduct("opioidmod:heroin", heroinPerBatch));
            // Any one of the three base tiers fits the same slot, so cut-rate, standard and
            // pharma-grade bases all run through this one recipe.
            Recipe("opioidmod:blend-mixer", "Tablet Formulation", Cfg.Minutes("MixerMinutes", 90),
                new Color(0.95f, 0.95f, 0.97f),
                b => b.WithIngredientOptions(new[] { "opioidmod_pharmabase", "opioidmod_pharmabase_low", "opioidmod_pharmabase_high" }, 1)
                      .WithIngredient("opioidmod_tabletfiller", 1).WithProduct("opioidmod_tabletblend", 1));

            int pressMinutes = Cfg.Minutes("PressMinutes", 60);
            int pressUnits = Cfg.Count("PressUnits", 24, 1, 40);
            // Three recipe IDs get identical inputs, output, time and title; each ID is registered
            // as its own recipe.
            foreach (string pressId in new[] { "opioidmod:oxy-press1", "opioidmod:oxy-press2", "opioidmod:oxy-press3" })
            {
                Recipe(pressId, "Oxycodone Tablets", pressMinutes, Models.OxyBlue,
                    b => b.WithIngredient("opioidmod_tabletblend", 1).WithProduct("opioidmod:oxycodone", pressUnits));
            }

            int lacedUnits = Cfg.Count("LacedHeroinUnits", 5, 1, 20);
            int percocetUnits = Cfg.Count("PercocetUnits", 10, 1, 20);
            // Percocet consumes 4 Oxycodone Tablets and 1 acetaminophen per run, so it needs the
            // press output first.
            Recipe("opioidmod:percocet-combination", "Percocet", Cfg.Minutes("CombinationMinutes", 90), Models.PercWhite,
                b => b.WithIngredient("opioidmod:oxycodone", 4).WithIngredient("opioidmod_acetaminophen", 1).WithProduct("opioidmod:percocet", percocetUnits));
            // Laced Heroin takes 4 heroin and 1 fentanyl, so it needs both the heroin and
            // laboratory lines running.
            Recipe("opioidmod:lacedheroin-combination", "Laced Heroin", Cfg.Minutes("LacingMinutes", 60),
                new Color(0.5f, 0.43f, 0.4f),
                b => b.WithIngredient("opioidmod:heroin", 4).WithIngredient("opioidmod:fentanyl", 1).WithProduct("opioidmod:lacedheroin", lacedUnits));

            int fentanylUnits = Cfg.Count("FentanylUnits", 12, 1, 20);
            // As with the mixer, any one of the three feedstock tiers fills the first slot.
            Recipe("opioidmod:fentanyl-lab", "Fentanyl Program", Cfg.Minutes("LabMinutes", 360),
                new Color(0.6f, 0.95f, 1f),
                b => b.WithIngredientOptions(new[] { "opioidmod_syntheticfeedstock", "opioidmod_syntheticfeedstock_low", "opioidmod_syntheticfeedstock_high" }, 1)
                      .WithIngredient("opioidmod_syntheticagent", 1).WithProduct("opioidmod:fentanyl", fentanylUnits));

            // Purification: each opioid in, the same opioid out one quality tier up.
            int purifyUnits = Cfg.Count("PurifyUnits", 5, 1, 20);
            int purifyMinutes = Cfg.Minutes("PurifyMinutes", 30);
            // This table must hold every drug that QualityRules.PurifyRecipes names. The indexer
            // below throws on a missing key outside Recipe's try, which ends RegisterRecipes
            // before LargestBatch is filled.
            Dictionary<string, (string title, Color liquid)> purifyLooks = new(StringComparer.OrdinalIgnoreCase)
            {
                ["opioidmod:morphine"] = ("Morphine", new Color(0.95f, 0.9f, 0.77f)),
                ["opioidmod:heroin"] = ("Heroin", new Color(0.58f, 0.4f, 0.24f)),
                ["opioidmod:oxycodone"] = ("Oxycodone Tablets", Models.OxyBlue),
                ["opioidmod:percocet"] = ("Percocet", Models.PercWhite),
                ["opioidmod:fentanyl"] = ("Fentanyl", new Color(0.6f, 0.95f, 1f)),
                ["opioidmod:lacedheroin"] = ("Laced Heroin", new Color(0.5f, 0.43f, 0.4f))
            };
            // Each entry maps a recipe ID to a product ID. Input and output are the same drug in
            // the same count, plus one Purifying Agent. A new drug variable is made on every loop
            // pass, so each lambda keeps its own drug.
            foreach (KeyValuePair<string, string> purify in QualityRules.PurifyRecipes)
            {
                string drug = purify.Value;
                (string title, Color liquid) = purifyLooks[drug];
                Recipe(purify.Key, "Purify " + title, purifyMinutes, liquid,
                    b => b.WithIngredient(drug, purifyUnits).WithIngredient("opioidmod_purifyingagent", 1).WithProduct(drug, purifyUnits));
            }

            // Sizes are recorded whether or not the matching recipe registered. The shortcut
            // recipes below reuse morphinePerBatch and heroinPerBatch, so these entries cover them
            // too.
            LargestBatch["opioidmod:morphine"] = morphinePerBatch;
            LargestBatch["opioidmod:heroin"] = heroinPerBatch;
            LargestBatch["opioidmod:oxycodone"] = pressUnits;
            LargestBatch["opioidmod:lacedheroin"] = lacedUnits;
            LargestBatch["opioidmod:percocet"] = percocetUnits;
            LargestBatch["opioidmod:fentanyl"] = fentanylUnits;

            // The shortcut recipes: straight from pods to the finished product, with a temperature.
            Recipe("opioidmod:morphine-basic", "Morphine (shortcut)", Cfg.Whole(Cfg.MorphineCookMinutes, 1, 1440, 240),
                new Color(0.85f, 0.62f, 0.25f),
                b => b.WithTemperature(220f, 30f).WithIngredientOptions(pods, 2).WithIngredient("opioidmod_dreamsyrup", 1)
                      .WithProduct("opioidmod:morphine", morphinePerBatch));
            // Unlike the machine programs, both shortcuts set a temperature through
            // WithTemperature, and this one also needs the refinery agent.
            Recipe("opioidmod:heroin-basic", "Heroin (shortcut)", Cfg.Whole(Cfg.HeroinCookMinutes, 1, 1440, 360),
                new Color(0.42f, 0.26f, 0.14f),
                b => b.WithTemperature(270f, 15f).WithIngredientOptions(pods, 2).WithIngredient("opioidmod_dreamsyrup", 1)
                      .WithIngredient("opioidmod_hollowsalts", 1).WithProduct("opioidmod:heroin", heroinPerBatch));

            string shortcuts = Cfg.ShortcutRecipes.Value ? "on" : "off";
            // The count covers every successful Recipe call, shortcuts and purification programs
            // included.
            Log.Msg($"Registered {registered.Count} recipes: {string.Join(", ", registered)}. Shortcut recipes {shortcuts}.");

            // Set last, so a throw anywhere above leaves recipes open to another attempt.
            recipesDone = true;
        }

        // The largest batch one machine program yields, per product ID: filled by the recipes,
        // read by FitStacks.
        private static readonly Dictionary<string, int> LargestBatch =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Raises the opioids' stack size so a full machine batch fits in the output slot. Runs
        /// after the recipes, which record each product's largest batch.
        /// </summary>
        public static void FitStacks()
        {
            // Stack limits are only ever raised. Example: limit 20 with a press batch of 24
            // becomes 24, while a limit of 30 is left alone.
            foreach ((string id, int unitsOut) in LargestBatch)
            {
                var def = ItemManager.GetDefinition(id);
                // IDs without a definition are skipped. A second run changes nothing, because the
                // first already raised the limits.
                if (def == null || def.StackLimit >= unitsOut) continue;
                int before = def.StackLimit;
                def.StackLimit = unitsOut;
                Log.Msg($"{def.Name}: stack size raised from {before} to {unitsOut}, so a full machine batch fits in the output slot.");
            }
        }

        // Which effects an opioid has in the custom palette, or the base-game ones.
        private static PropertyBase[] Effect(string id, PropertyBase[] vanilla, ref bool custom)
        {
            // With custom effects off, the base-game list passed by the caller is used unchanged.
            if (!custom) return vanilla;
            // A product the catalog has no entry for falls back to its base-game list, so one
            // product can differ from the others even when custom is true.
            return Effects.FxCatalog.For(id) ?? vanilla;
        }
    }
}
