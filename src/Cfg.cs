/*
 * Registers every mod setting in one MelonLoader preference category and gives the rest of the mod
 * range-checked ways to read them. Init must run first. It creates the category, then each entry,
 * keeping some in typed public fields and the rest in two case-insensitive dictionaries: one for
 * float numbers, one for rank names. Field entries are read through Price, Addictiveness and
 * Whole. Dictionary entries are read by key through Number, its wrappers, or RankSetting; each
 * reader returns the caller's fallback, or a clamped value, when the stored one is unusable.
 * MultiplayerCode reads the same category back and folds the gameplay-relevant values into a short
 * hex code, so equal settings give equal codes.
 */
using MelonLoader;

namespace OpioidMod
{
    /// <summary>
    /// Static and never instantiated. All state lives in static fields that Init fills, so every
    /// reader in the mod sees the same entries, and MultiplayerCode hashes exactly what Init
    /// registered.
    /// </summary>
    static class Cfg
    {
        /// <summary>
        /// Must run before any other member is used. Until then the category and every public entry
        /// field are null, so MultiplayerCode, the Price-style readers and any direct .Value read
        /// would throw NullReferenceException. Number and RankSetting would instead quietly return
        /// their fallbacks, because the dictionaries are still empty. Nothing in this class depends
        /// on the order of the entries below: MultiplayerCode sorts its lines, and the dictionaries
        /// are keyed by name.
        /// </summary>
        public static void Init()
        {
            // Created first because Num, RankEntry and every CreateEntry call below go through
            // this category. The first argument is the identifier the section is saved under; the
            // second is only the name shown to players.
            category = MelonPreferences.CreateCategory("OpioidMod", "Opioid Mod");

            // These early settings live in typed public fields, not the numbers dictionary.
            // Callers read them through Price, Addictiveness or Whole, or through .Value directly,
            // so Number("MorphinePrice", ...) would not find them and would return its fallback.
            // Each CreateEntry takes the identifier, the default, a display name and a
            // description. The identifier, not the field name, is what MultiplayerCode filters on.
            MorphinePrice              = category.CreateEntry("MorphinePrice", 90f,
                "Morphine price", "Starting market price for one unit of morphine.");
            HeroinPrice                = category.CreateEntry("HeroinPrice", 180f,
                "Heroin price", "Starting market price for one unit of heroin.");
            // Stored unclamped. Addictiveness clamps whatever the player enters into 0 to 1 when
            // it is read, so 1.3 reads as 1 and -0.2 as 0.
            MorphineAddictiveness      = category.CreateEntry("MorphineAddictiveness", 0.55f,
                "Morphine addictiveness", "0 to 1. For comparison, Ecstasy Mod uses 0.35.");
            HeroinAddictiveness        = category.CreateEntry("HeroinAddictiveness", 0.75f,
                "Heroin addictiveness", "0 to 1.");

            // Every identifier here contains Price, so MultiplayerCode's Price test includes each
            // of these prices, field and Num entries alike, in the code.
            PoppyPodsPrice             = category.CreateEntry("PoppyPodsPrice", 40f,
                "Dried Poppy Pods value", "No longer sold; sets the resale value of pods bought before v0.3.");
            DreamSyrupPrice            = category.CreateEntry("DreamSyrupPrice", 60f,
                "Botanical Processing Agent price", "Doc's price per unit.");
            HollowSaltsPrice           = category.CreateEntry("HollowSaltsPrice", 80f,
                "Refinery Processing Agent price", "Doc's price per unit.");
            PoppySeedPrice             = category.CreateEntry("PoppySeedPrice", 25f,
                "Opium Poppy Seeds price", "Doc's price per seed.");
            // From here many settings go through Num, which makes a float entry stored only in the
            // numbers dictionary and read by key. The 1 to 10 range in this description is not
            // applied at registration; it holds only if the reading code passes those bounds to
            // Number. PoppyColdPeak and PoppyHeatHalving match none of MultiplayerCode's substring
            // tests, so it names them by exact identifier.
            Num("PoppyColdPeak", 3f,
                "Poppy growth at 0 C",
                "How fast Opium Poppies grow in the coldest pot (0 C, right by an AC on Cooling), times normal, 1 to 10. At room temperature (20 C) they grow at normal speed; the colder, the faster, and the bonus builds fastest close to freezing (with 3: 1.7x at 10 C, 2.3x at 5 C). Other plants are unchanged. In multiplayer everyone needs the same value.");
            Num("PoppyHeatHalving", 5f,
                "Poppy heat slowdown (C)",
                "Every this many degrees above room temperature (20 C) halves how fast Opium Poppies grow, 1 to 40. With 5: half speed at 25 C, a quarter at 30 C, a sixteenth at 40 C (an AC on Heating). Other plants are unchanged. In multiplayer everyone needs the same value.");
            // Machine prices kept in fields are read with MachinePrice(entry, fallback), which
            // caps at 99999 instead of the 999 that Price uses by default.
            BotanicalProcessorPrice    = category.CreateEntry("BotanicalProcessorPrice", 1500f,
                "Botanical Processor price", "Oscar's price.");
            FinishingStationPrice      = category.CreateEntry("FinishingStationPrice", 1200f,
                "Finishing Station price", "Oscar's price.");
            // Cycle times and batch sizes in this block are int entries, read through Whole. Whole
            // returns the fallback rather than clamping when a value is out of range. Their
            // identifiers contain Minutes or Units, so all of them are hashed into the multiplayer
            // code.
            ProcessorMinutes           = category.CreateEntry("ProcessorMinutes", 120,
                "Botanical Processor cycle", "In-game minutes for one extraction cycle.");
            FinishingMinutes           = category.CreateEntry("FinishingMinutes", 120,
                "Finishing Station cycle (morphine)", "In-game minutes for one morphine finishing cycle.");
            MorphineUnitsPerCook       = category.CreateEntry("MorphineUnitsPerCook", 10,
                "Morphine per batch", "Units of morphine one Botanical Extract makes at the Finishing Station.");
            // Booleans have no reader helper; callers use .Value directly. ShortcutRecipes is
            // named outright in MultiplayerCode. HandsOnLoading is not, so players can differ on
            // it without changing the code.
            ShortcutRecipes            = category.CreateEntry("ShortcutRecipes", false,
                "Shortcut recipes", "Also allow the old one-step morphine and heroin recipes at a normal chemistry station.");
            HandsOnLoading             = category.CreateEntry("HandsOnLoading", true,
                "Hands-on machine loading", "Begin on one of the mod's machines runs a short hands-on step: press E to pour or tip each ingredient in, hold E to mix, press E to start. Off: Begin starts the cycle straight away.");
            MorphineCookMinutes        = category.CreateEntry("MorphineCookMinutes", 240,
                "Shortcut morphine cook time", "In-game minutes for the old one-step morphine recipe.");
            HeroinCookMinutes          = category.CreateEntry("HeroinCookMinutes", 360,
                "Shortcut heroin cook time", "In-game minutes for the old one-step heroin recipe.");
            HeroinUnitsPerCook         = category.CreateEntry("HeroinUnitsPerCook", 8,
                "Heroin per batch", "Units of heroin one Refined Batch makes at the Finishing Station.");

            // Unlike the field prices, these are read by key through ItemPrice, whose range check
            // returns the fallback for a value above 999 instead of capping it. For example, a
            // stored 1500 becomes 999 through Price but the caller's fallback through ItemPrice.
            Num("OxycodonePrice", 110f, "Oxycodone price", "Starting market price for one Oxycodone Tablet.");
            Num("PercocetPrice", 80f, "Percocet price", "Starting market price for one Percocet.");
            Num("FentanylPrice", 300f, "Fentanyl price", "Starting market price for one unit of fentanyl.");
            Num("LacedHeroinPrice", 260f, "Laced Heroin price", "Starting market price for one unit of laced heroin.");
            Num("OxycodoneAddictiveness", 0.6f, "Oxycodone addictiveness", "0 to 1.");
            Num("PercocetAddictiveness", 0.45f, "Percocet addictiveness", "0 to 1.");
            Num("FentanylAddictiveness", 0.9f, "Fentanyl addictiveness", "0 to 1.");
            Num("LacedHeroinAddictiveness", 0.9f, "Laced Heroin addictiveness", "0 to 1.");

            Num("PharmaBasePrice", 150f, "Pharmaceutical Base price", "Doc's price per unit.");
            Num("TabletFillerPrice", 35f, "Tablet Filler price", "Doc's price per unit.");
            Num("AcetaminophenPrice", 50f, "Acetaminophen Component price", "Doc's price per unit.");
            Num("SyntheticFeedstockPrice", 600f, "Synthetic Feedstock price", "Doc's price per unit.");
            Num("SyntheticAgentPrice", 450f, "Synthetic Processing Agent price", "Doc's price per unit.");
            Num("NarcanPrice", 120f, "Narcan price", "Doc's price per dose.");

            // Read by key with MachinePrice(key, fallback), range 1 to 99999. An out-of-range
            // value gives the fallback, not the nearest bound.
            Num("IndustrialRefineryPrice", 3500f, "Industrial Refinery price", "Oscar's price.");
            Num("PharmaMixerPrice", 2000f, "Pharmaceutical Mixer price", "Oscar's price.");
            Num("TabletPressPrice", 5000f, "Tablet Press price", "Oscar's price.");
            Num("CombinationMachinePrice", 4000f, "Combination Formulation Machine price", "Oscar's price.");
            Num("IndustrialLabPrice", 15000f, "Industrial Laboratory price", "Oscar's price. The most expensive line to set up.");
            // MachineSize and MachineSoundVolume contain none of MultiplayerCode's keywords, so
            // they stay per-player and leave the code unchanged.
            Num("MachineSize", 1f, "Machine size",
                "Scales every machine model, 0.5 to 2. At 1 they're about a quarter bigger than the 2 x 1 m spot they're placed on, overhanging it about 25 cm to each side and toward the front (the back stays flush, for walls). Leave room between them, or lower this to about 0.8 to fit the spot exactly.");
            Num("MachineSoundVolume", 1f, "Machine sound volume",
                "Loudness of the machines' sounds (their running hum, start-up and done sounds, and the hands-on loading steps), 0 to 2, on top of the game's own sound-effects volume. 0 silences them.");

            // Through Minutes(key, fallback), a stored value must first pass Number's 1 to 1440
            // check and is then rounded by Count. So 90.5 becomes 90 (ties go to the even number),
            // while 0.6 gives the fallback even though it would round to 1, and 1440.4 gives the
            // fallback too.
            Num("RefineryMinutes", 180f, "Industrial Refinery cycle", "In-game minutes.");
            Num("HeroinFinishingMinutes", 120f, "Finishing Station cycle (heroin)", "In-game minutes.");
            Num("MixerMinutes", 90f, "Pharmaceutical Mixer cycle", "In-game minutes.");
            Num("PressMinutes", 60f, "Tablet Press cycle", "In-game minutes.");
            Num("CombinationMinutes", 90f, "Combination Machine cycle (Percocet)", "In-game minutes.");
            Num("LacingMinutes", 60f, "Combination Machine cycle (lacing)", "In-game minutes.");
            Num("LabMinutes", 360f, "Industrial Laboratory cycle", "In-game minutes.");

            // Batch counts are floats as well. Count rounds only after the range check, so the
            // bounds apply to the raw stored value: with bounds 1 to 20, a stored 20.3 gives the
            // fallback rather than 20.
            Num("PressUnits", 24f, "Tablet Press batch", "Oxycodone Tablets per Tablet Blend.");
            Num("PercocetUnits", 10f, "Percocet per batch", "Percocet per Combination Machine cycle (4 Oxycodone Tablets + 1 Acetaminophen).");
            Num("LacedHeroinUnits", 5f, "Laced Heroin per batch", "From 4 heroin and 1 fentanyl.");
            Num("FentanylUnits", 12f, "Fentanyl per batch", "Units of fentanyl per laboratory program.");

            // RankEntry keeps the rank name as text in the ranks dictionary. RankSetting parses it
            // case-insensitively against S1API's Rank enum, so "bagman" works and a misspelling
            // yields the caller's fallback. Each identifier ends in Rank, which puts it in the
            // multiplayer code.
            RankEntry("HeroinLineRank", "Bagman", "Heroin line rank", "Rank needed to buy the Industrial Refinery and its agent.");
            RankEntry("OxyLineRank", "Enforcer", "Oxy line rank", "Rank needed for the Pharmaceutical Mixer, Tablet Press and their ingredients.");
            RankEntry("PercocetLineRank", "ShotCaller", "Percocet line rank", "Rank needed for the Combination Machine and Acetaminophen.");
            RankEntry("FentanylLineRank", "BlockBoss", "Fentanyl line rank", "Rank needed for the Industrial Laboratory and its ingredients.");

            // Every identifier in this block hits one of MultiplayerCode's tests (Price, Units,
            // Minutes or a Rank ending), so all of it counts toward the code.
            Num("PharmaBaseLowPrice", 90f, "Cut-Rate Pharmaceutical Base price", "Doc's price per unit. Makes Poor quality.");
            Num("PharmaBaseHighPrice", 300f, "Pharma-Grade Pharmaceutical Base price", "Doc's price per unit. Makes Premium quality.");
            Num("SyntheticFeedstockLowPrice", 360f, "Cut-Rate Synthetic Feedstock price", "Doc's price per unit. Makes Poor quality.");
            Num("SyntheticFeedstockHighPrice", 1200f, "Pharma-Grade Synthetic Feedstock price", "Doc's price per unit. Makes Premium quality.");
            Num("PurifyingAgentPrice", 150f, "Purifying Agent price", "Doc's price per unit. One is used per purification pass.");
            Num("PurifyUnits", 5f, "Units per purification pass", "Units of a drug one Purifying Agent takes up a quality tier at the Finishing Station, 1 to 20.");
            Num("PurifyMinutes", 30f, "Finishing Station cycle (purification)", "In-game minutes.");
            RankEntry("PharmaGradeBaseRank", "ShotCaller", "Pharma-Grade base rank", "Rank needed to buy Pharma-Grade Pharmaceutical Base.");
            RankEntry("PharmaGradeFeedstockRank", "Underlord", "Pharma-Grade feedstock rank", "Rank needed to buy Pharma-Grade Synthetic Feedstock.");

            // From here, the overdose, tolerance, dependence, demand, withdrawal, order-choice,
            // preference and doctor settings miss MultiplayerCode's tests, so two players can hold
            // different values without the code changing. The only exceptions in that stretch are
            // the three DemandPricePremium entries.
            Overdoses               = category.CreateEntry("Overdoses", true,
                "Overdoses", "Customers can overdose after taking an opioid. Revive them with Narcan in time.");
            OverdoseDeaths          = category.CreateEntry("OverdoseDeaths", true,
                "Overdose deaths", "A customer nobody revives dies and is gone for a few days (as when an NPC is killed). Off: they wake up on their own, still upset.");
            // Risk percentages, tolerance weights and the dependence numbers are plain floats with
            // no bounds applied at registration; any limit comes from the bounds a caller passes
            // to Number.
            Num("OverdoseWindowSeconds", 120f, "Narcan window", "Real seconds you have to reach an overdosing customer with Narcan.");
            Num("RiskPercocet", 0.5f, "Percocet overdose risk", "Base percent chance per dose before tolerance reduction (50% cap). Maximum tolerance lowers this by 75%.");
            Num("RiskOxycodone", 1f, "Oxycodone overdose risk", "Base percent chance per dose before tolerance reduction (50% cap). Maximum tolerance lowers this by 75%.");
            Num("RiskMorphine", 1f, "Morphine overdose risk", "Base percent chance per dose before tolerance reduction (50% cap). Maximum tolerance lowers this by 75%.");
            Num("RiskHeroin", 4f, "Heroin overdose risk", "Base percent chance per dose before tolerance reduction (50% cap). Maximum tolerance lowers this by 75%.");
            Num("RiskLacedHeroin", 12f, "Laced Heroin overdose risk", "Base percent chance per dose before tolerance reduction (50% cap). Maximum tolerance lowers this by 75%.");
            Num("RiskFentanyl", 20f, "Fentanyl overdose risk", "Base percent chance per dose before tolerance reduction (50% cap). Maximum tolerance lowers this by 75%.");
            Tolerance               = category.CreateEntry("Tolerance", true,
                "Tolerance ladder", "Regulars build tolerance from their first dose: weaker opioids gradually stop doing it for them (Percs, then Oxy and morphine) and they want something stronger.");
            Num("ToleranceWeightPercocet", 0.2f, "Percocet tolerance weight",
                "Tolerance one dose builds, 0 to 2. A customer's tolerance runs from 0 to 2: Percs fade between 0 and 1, Oxy and morphine between 1 and 2. Percs can't build it past 1.");
            Num("ToleranceWeightOxycodone", 0.25f, "Oxycodone tolerance weight",
                "Tolerance one dose builds, 0 to 2. A customer's tolerance runs from 0 to 2: Percs fade between 0 and 1, Oxy and morphine between 1 and 2. Percs can't build it past 1.");
            Num("ToleranceWeightMorphine", 0.25f, "Morphine tolerance weight",
                "Tolerance one dose builds, 0 to 2. A customer's tolerance runs from 0 to 2: Percs fade between 0 and 1, Oxy and morphine between 1 and 2. Percs can't build it past 1.");
            Num("ToleranceWeightHeroin", 0.4f, "Heroin tolerance weight",
                "Tolerance one dose builds, 0 to 2. A customer's tolerance runs from 0 to 2: Percs fade between 0 and 1, Oxy and morphine between 1 and 2. Percs can't build it past 1.");
            Num("ToleranceWeightLacedHeroin", 0.5f, "Laced Heroin tolerance weight",
                "Tolerance one dose builds, 0 to 2. A customer's tolerance runs from 0 to 2: Percs fade between 0 and 1, Oxy and morphine between 1 and 2. Percs can't build it past 1.");
            Num("ToleranceWeightFentanyl", 0.6f, "Fentanyl tolerance weight",
                "Tolerance one dose builds, 0 to 2. A customer's tolerance runs from 0 to 2: Percs fade between 0 and 1, Oxy and morphine between 1 and 2. Percs can't build it past 1.");
            Num("WeakProductAppeal", 0.45f, "Appeal of too-weak opioids",
                "0 to 1: how much a customer still likes an opioid once it's fully too weak for them.");
            Num("ToleranceRecoverySeconds", 1800f, "Tolerance recovery interval", "Loaded gameplay seconds without opioids per level lost.");
            DependenceSystem        = category.CreateEntry("DependenceSystem", true,
                "Dependence system", "Every opioid customer has a dependence score, 0 to 100, that builds with each dose and falls when they go without. It puts them in a stage: Curious, Regular, Hooked, Dependent.");
            Num("DependenceWeightPercocet", 3f, "Percocet dependence weight", "Dependence one dose builds (the score runs 0 to 100).");
            Num("DependenceWeightOxycodone", 5f, "Oxycodone dependence weight", "Dependence one dose builds (the score runs 0 to 100).");
            Num("DependenceWeightMorphine", 5f, "Morphine dependence weight", "Dependence one dose builds (the score runs 0 to 100).");
            Num("DependenceWeightHeroin", 8f, "Heroin dependence weight", "Dependence one dose builds (the score runs 0 to 100).");
            Num("DependenceWeightLacedHeroin", 10f, "Laced Heroin dependence weight", "Dependence one dose builds (the score runs 0 to 100).");
            Num("DependenceWeightFentanyl", 12f, "Fentanyl dependence weight", "Dependence one dose builds (the score runs 0 to 100).");
            Num("DependenceRegular", 15f, "Regular stage starts at", "Dependence score, 1 to 98.");
            Num("DependenceHooked", 40f, "Hooked stage starts at", "Dependence score; must be above the Regular one.");
            Num("DependenceDependent", 70f, "Dependent stage starts at", "Dependence score; must be above the Hooked one.");
            Num("DependenceGraceDays", 2f, "Days before dependence falls", "In-game days of play without a dose before the score starts to fall.");
            Num("DependenceDecayPerDay", 1.5f, "Dependence lost per day", "Points lost per in-game day of play once it's falling.");
            DependenceDemand        = category.CreateEntry("DependenceDemand", true,
                "Dependence demand", "Regular, Hooked and Dependent customers order more often, spend more on opioids and pay more per unit. Dependent ones also come looking for you. Needs the Dependence system on.");
            Num("DemandWeeklySpendRegular", 1.6f, "Regular weekly spend", "What a customer at this stage spends on our opioids a week, times the base game's (1 = no change). It's never less than 1 + the price premium.");
            Num("DemandWeeklySpendHooked", 2.6f, "Hooked weekly spend", "What a customer at this stage spends on our opioids a week, times the base game's (1 = no change). It's never less than 1 + the price premium.");
            Num("DemandWeeklySpendDependent", 5f, "Dependent weekly spend", "What a customer at this stage spends on our opioids a week, times the base game's (1 = no change). It's never less than 1 + the price premium.");
            // These identifiers contain Price, so unlike the demand settings around them they are
            // included in MultiplayerCode.
            Num("DemandPricePremiumRegular", 10f, "Regular price premium", "Percent more per unit this stage pays for our opioids, in orders and when judging your offers.");
            Num("DemandPricePremiumHooked", 25f, "Hooked price premium", "Percent more per unit this stage pays for our opioids, in orders and when judging your offers.");
            Num("DemandPricePremiumDependent", 40f, "Dependent price premium", "Percent more per unit this stage pays for our opioids, in orders and when judging your offers.");
            Num("DemandExtraDaysRegular", 1f, "Regular extra order days", "Order days a week added to the base game's (at most 7 in all).");
            Num("DemandExtraDaysHooked", 2f, "Hooked extra order days", "Order days a week added to the base game's (at most 7 in all).");
            Num("DemandExtraDaysDependent", 3f, "Dependent extra order days", "Order days a week added to the base game's (at most 7 in all).");
            Num("DemandMinDaysDependent", 6f, "Dependent order days at least", "A Dependent customer orders on at least this many days a week.");
            Num("DemandAddictionDependent", 90f, "Dependent addiction held at",
                "Percent. The base game's addiction is kept at least this high for Dependent customers; from 33% the game has them walk up to you when you're close, more often the higher it is. 0 = off.");
            RefuseWeakOpioids        = category.CreateEntry("RefuseWeakOpioids", true,
                "Too-weak opioids refused", "Once an opioid is fully too weak for a customer (Percs at tolerance 1, Oxy and morphine at 2), they won't order it and refuse offers and counteroffers of it. Hooked and Dependent customers text you for the next drug by name. Needs the tolerance ladder on.");
            Num("DemandTextDays", 1f, "Days between demand texts", "In-game days of play between a Hooked or Dependent customer's texts asking for a stronger opioid when nothing you sell works for them.");
            Num("CustomerTextFrequency", 1f, "Customer text frequency",
                "0 to 3. Customers text you about their opioids only some of the time, with odds that depend on why (a passing remark after a dose is rare, withdrawal and replies to your counteroffers are likely). This multiplies every one of those odds: 0.5 is half as many texts, 2 twice as many, 0 none at all.");
            Num("CustomerTextGapHours", 8f, "Quiet hours after a customer texts",
                "In-game hours a customer stays quiet after texting you, 0 to 72 (passing remarks wait three times as long). Withdrawal, referrals and replies to your counteroffers aren't held back.");
            // The field is named Withdrawals, but the saved identifier is CustomerWithdrawals.
            // MultiplayerCode and saved preferences see only the identifier, so renaming the field
            // changes neither, while changing the string registers a different entry.
            Withdrawals              = category.CreateEntry("CustomerWithdrawals", true,
                "Customer withdrawals", "Hooked and Dependent customers who go without an opioid go into withdrawal: rough, then agitated (they come looking for you and like you less), then for Dependent ones crazy. A dose from you or a dealer ends it and their orders pay a surge premium meanwhile; left alone they drop a stage and stay angry. Needs the Dependence system on.");
            Num("WithdrawalOnsetDaysHooked", 2.5f, "Hooked: days before withdrawal", "In-game days of play without a dose before a Hooked customer goes into withdrawal.");
            Num("WithdrawalOnsetDaysDependent", 1.5f, "Dependent: days before withdrawal", "In-game days of play without a dose before a Dependent customer goes into withdrawal.");
            Num("WithdrawalStepDays", 1f, "Days per withdrawal step", "In-game days of play in each step (rough, agitated, and for Dependent customers crazy). Left alone, it ends after the last one.");
            Num("WithdrawalSurgePremium", 25f, "Withdrawal surge premium", "Percent more they pay for opioids while in withdrawal, on top of their stage's premium.");
            Num("WithdrawalRelationshipPerDay", 0.5f, "Relationship lost per day", "Relationship (out of 5) lost per in-game day while agitated; twice as fast while crazy.");
            Num("WithdrawalEndRelationship", 0.5f, "Relationship lost if left alone", "Relationship lost when a withdrawal runs its course without you.");
            WithdrawalAggression     = category.CreateEntry("WithdrawalAggression", true,
                "Withdrawal swings", "A Dependent customer in the crazy step of withdrawal may take a swing at you when you're right next to them (the game's own fight, as when an aggressive customer's deal is rejected).");
            OpioidOrderChoice        = category.CreateEntry("OpioidOrderChoice", true,
                "Customers choose their opioid", "When the base game gives a customer an opioid order, they order the opioid their tolerance, dependence stage, withdrawal and preference point to (Percs early on, Oxy and morphine next, then heroin, then fentanyl and laced heroin), out of the opioids you have for sale. How often they order opioids and other drugs is unchanged. Off: the base game's list order decides.");
            Num("OrderChoicePushHooked", 0.5f, "Hooked: stronger opioid",
                "How many strength steps this adds to the opioid a customer aims for (Percs 1, Oxy and morphine 2, heroin 3, fentanyl and laced heroin 4; the aim starts at 1 + their tolerance).");
            Num("OrderChoicePushDependent", 1f, "Dependent: stronger opioid",
                "How many strength steps this adds to the opioid a customer aims for (Percs 1, Oxy and morphine 2, heroin 3, fentanyl and laced heroin 4; the aim starts at 1 + their tolerance).");
            Num("OrderChoicePushWithdrawal", 1f, "In withdrawal: stronger opioid",
                "How many strength steps this adds to the opioid a customer aims for (Percs 1, Oxy and morphine 2, heroin 3, fentanyl and laced heroin 4; the aim starts at 1 + their tolerance). Uses the larger of this and the stage's.");
            Num("OrderChoicePushPreference", 0.5f, "Preference: stronger opioid",
                "Steps added at full liking of opioids (taken away at full dislike), scaled by their preference.");
            Num("OrderChoiceSpread", 0.6f, "Opioid choice spread",
                "How often a customer orders a step away from their aim. 0.6: about 1 in 5 orders is a step either side; lower is stricter.");
            // Like and dislike chances are stored as independent entries; nothing at registration
            // checks their sum.
            Num("PreferenceLikePercocet", 70f, "Percocet like chance", "Percent per consumed dose. If combined chances exceed 100, both are scaled proportionally.");
            Num("PreferenceDislikePercocet", 30f, "Percocet dislike chance", "Percent per consumed dose. If combined chances exceed 100, both are scaled proportionally.");
            Num("PreferenceLikeOxycodone", 75f, "Oxycodone like chance", "Percent per consumed dose. If combined chances exceed 100, both are scaled proportionally.");
            Num("PreferenceDislikeOxycodone", 25f, "Oxycodone dislike chance", "Percent per consumed dose. If combined chances exceed 100, both are scaled proportionally.");
            Num("PreferenceLikeMorphine", 80f, "Morphine like chance", "Percent per consumed dose. If combined chances exceed 100, both are scaled proportionally.");
            Num("PreferenceDislikeMorphine", 20f, "Morphine dislike chance", "Percent per consumed dose. If combined chances exceed 100, both are scaled proportionally.");
            Num("PreferenceLikeHeroin", 85f, "Heroin like chance", "Percent per consumed dose. If combined chances exceed 100, both are scaled proportionally.");
            Num("PreferenceDislikeHeroin", 15f, "Heroin dislike chance", "Percent per consumed dose. If combined chances exceed 100, both are scaled proportionally.");
            Num("PreferenceLikeLacedHeroin", 90f, "LacedHeroin like chance", "Percent per consumed dose. If combined chances exceed 100, both are scaled proportionally.");
            Num("PreferenceDislikeLacedHeroin", 10f, "LacedHeroin dislike chance", "Percent per consumed dose. If combined chances exceed 100, both are scaled proportionally.");
            Num("PreferenceLikeFentanyl", 95f, "Fentanyl like chance", "Percent per consumed dose. If combined chances exceed 100, both are scaled proportionally.");
            Num("PreferenceDislikeFentanyl", 5f, "Fentanyl dislike chance", "Percent per consumed dose. If combined chances exceed 100, both are scaled proportionally.");
            Num("PreferenceStep", 10f, "Preference change per dose", "Points toward liking or disliking; score is -100 to 100.");
            Num("PreferenceOverdosePenalty", 25f, "Overdose preference loss", "Preference points lost after an overdose.");

            DoctorPractice        = category.CreateEntry("DoctorPractice", true,
                "The doctor's practice", "Dr. Okoro stands next to the medical centre. Once Doc introduces him you can pay him to put people on your Percs, Oxy and morphine: your customers and people who aren't customers yet. When pills stop working for a patient he refers them to you. Needs the tolerance ladder on.");
            // Stored as text and turned into the game's relationship enum by DoctorUnlockLevel.
            // That method falls back to Friendly, the same as this default, for anything it cannot
            // use.
            DoctorUnlockRelationship = category.CreateEntry("DoctorUnlockRelationship", "Friendly",
                "Doctor unlock: relationship with Doc", "How well you need to get on with Doc before he introduces Dr. Okoro: Unfriendly, Neutral, Friendly or Loyal. Paying off what you owe Doc at his stash raises it (+0.5 out of 5 for every $6,000 paid; he starts at 1.5, Friendly is 3). In multiplayer the host's game decides, and every player's payments count.");
            Num("DoctorHireFee", 5000f, "Doctor: setup fee", "Cash you pay Dr. Okoro once to start prescribing for you.");
            Num("DoctorFeePerUnit", 25f, "Doctor: fee per unit", "Cash he charges for each loose Perc, Oxy or morphine he takes off you.");
            Num("DoctorPatients", 8f, "Doctor: patients", "How many people he has on your pills at a time.");
            Num("DoctorDosesPerDay", 2f, "Doctor: doses per patient per day", "Units each patient gets per in-game day of play. With the default tolerance weights a new patient is referred after 9 doses.");
            Num("DoctorReferralDependence", 40f, "Doctor: dependence at referral", "A referred patient arrives with at least this dependence score (40 = Hooked by default). 0 = whatever they built up.");
            DoctorLockedRegions     = category.CreateEntry("DoctorLockedRegions", false,
                "Doctor: patients from locked regions", "On: he also takes people from regions you haven't unlocked, so they can be referred to you before you can deal there.");
            DoctorVisibleEffects    = category.CreateEntry("DoctorVisibleEffects", true,
                "Doctor: patients show their high", "His patients take each dose where they are (the use animation) and show the drug's effects, as if you'd sold it to them. The dose is still only counted once, and there's no overdose risk. Skipped for anyone driving, in a deal with you, or already high.");

            // Named outright in MultiplayerCode, unlike EffectStrength, ScreenEffects and
            // NpcSpeechBubbles below, which match none of its tests.
            CustomEffects  = category.CreateEntry("CustomEffects", true,
                "Custom opioid effects", "Each opioid has its own six effects (Warm Euphoria, Nodding, Rubber Legs and so on) that change how customers look and act, and how you feel if you take one. Off: the old base-game effects. Takes effect after restarting the game. In multiplayer everyone needs the same setting.");
            Num("EffectStrength", 1f, "Effect strength", "0 to 2. Scales how strong the custom effects look and feel. 1 is normal.");
            ScreenEffects  = category.CreateEntry("ScreenEffects", true,
                "Screen effects", "Tints, glow, vignettes, eyelids, fades and camera sway when you take an opioid yourself. Off: only the gameplay side (speed, damage, sound).");
            NpcSpeechBubbles = category.CreateEntry("NpcSpeechBubbles", true,
                "Customer speech bubbles", "Customers on opioids now and then say how they feel.");
            // Both identifiers end in EffectSeconds, so they count toward the multiplayer code.
            // WithdrawalSeconds, just below, does not.
            Num("NpcEffectSeconds", 0f, "Customer effect length", "Real seconds one dose's effects last on a customer. 0 = game default. Takes effect after restarting the game; in multiplayer everyone needs the same value.");
            Num("PlayerEffectSeconds", 0f, "Your effect length", "Real seconds one dose's effects last on you. 0 = game default. Takes effect after restarting the game; in multiplayer everyone needs the same value.");
            Num("WithdrawalSeconds", 90f, "Withdrawal length", "Real seconds of withdrawal after heroin wears off, for repeat users.");

            // No player-overdose identifier matches MultiplayerCode's tests, so these stay
            // per-player.
            PlayerOverdoses = category.CreateEntry("PlayerOverdoses", true,
                "You can overdose", "Fentanyl and laced heroin can make you overdose too. Use Narcan on yourself in time.");
            Num("PlayerOverdoseChance", 10f, "Your overdose risk", "Percent chance per dose of fentanyl or laced heroin.");
            Num("PlayerOverdoseWindowSeconds", 45f, "Your Narcan window", "Real seconds you have to use Narcan on yourself.");
            PlayerOverdoseDeaths    = category.CreateEntry("PlayerOverdoseDeaths", true,
                "You can die of an overdose", "Off: you black out and come round instead.");

            // A field, not a RankEntry, so RankSetting cannot find it; UnlockRank parses it
            // instead, falling back to Hustler. Its identifier still ends in Rank, so it is
            // hashed.
            DocUnlockRank = category.CreateEntry("DocUnlockRank", "Hustler",
                "Doc unlock rank", "Rank at which Doc gets in touch: StreetRat, Hoodlum, Peddler, Hustler, Bagman, Enforcer, ShotCaller, BlockBoss, Underlord, Baron, Kingpin.");
            // Named by exact identifier in MultiplayerCode. Callers read it as raw text through
            // .Value, since this class has no parser for it.
            DrugCategory = category.CreateEntry("DrugCategory", "Heroin",
                "Drug category", "How the game files these drugs behind the scenes: Heroin (the game's unused heroin slot) or Cocaine (fallback if Heroin causes problems). Only change this on a new save.");
            // Neither NoTeleportAway nor its range is in the multiplayer code.
            NoTeleportAway = category.CreateEntry("NoTeleportAway", true,
                "No teleporting away", "People near you never teleport or vanish away (after a walk-up, a deal or turning them down): they walk off instead. Walking up to you still starts near you, as in the base game. Applies to everyone, not only opioid customers. Off: the base game's teleports.");
            // The 5 to 500 range is applied only when a caller passes it to Number. Out of range,
            // Number returns the caller's fallback rather than the nearest bound.
            Num("NoTeleportAwayRange", 40f, "No teleporting within (m)", "Metres from you, 5 to 500. Further away than this, the base game may still teleport people out of sight.");
        }

        /// <summary>Everything that has to match between players in multiplayer, as a code.</summary>
        public static string MultiplayerCode()
        {
            // One line per gameplay setting, as identifier=value, sorted and hashed below.
            var lines = new System.Collections.Generic.List<string>();
            // Walks every entry Init created in the category, including those held only in the
            // public fields. The code therefore does not depend on the numbers or ranks
            // dictionaries.
            foreach (MelonPreferences_Entry entry in category.Entries)
            {
                // The identifier given to CreateEntry, not the C# field name.
                string id = entry.Identifier;
                // An entry counts as gameplay when its identifier contains Price, Addictiveness,
                // Units or Minutes, ends in Rank or EffectSeconds, or is one of five named
                // settings. The tests are case-insensitive and match anywhere. So
                // DemandPricePremiumRegular counts through Price and PurifyMinutes through
                // Minutes, while WithdrawalSeconds and MachineSize do not. A new setting joins the
                // code automatically if its identifier contains one of these words.
                bool gameplay = id.Contains("Price", System.StringComparison.OrdinalIgnoreCase)
                    || id.Contains("Addictiveness", System.StringComparison.OrdinalIgnoreCase)
                    || id.Contains("Units", System.StringComparison.OrdinalIgnoreCase)
                    || id.Contains("Minutes", System.StringComparison.OrdinalIgnoreCase)
                    || id.EndsWith("Rank", System.StringComparison.OrdinalIgnoreCase)
                    || id.EndsWith("EffectSeconds", System.StringComparison.OrdinalIgnoreCase)
                    || id == "CustomEffects" || id == "DrugCategory" || id == "ShortcutRecipes"
                    || id == "PoppyColdPeak" || id == "PoppyHeatHalving";
                // Other entries are skipped, so changing, say, MachineSoundVolume or Overdoses
                // leaves the code unchanged.
                if (!gameplay)
                    continue;
                // The name and value are both lower-cased and the value trimmed. "True" and
                // "true", or " Heroin" and "heroin", therefore give the same code. Decimals are
                // written in the invariant culture, so a system that writes 95,5 gives the code of 95.5.
                string value = entry is MelonPreferences_Entry<float> number
                    ? number.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : entry.GetValueAsString();
                // Each line reads identifier=value, for example pressunits=24 for the default
                // Tablet Press batch. If the value is null, the null-conditional calls pass null
                // through and concatenation treats it as empty, leaving just the identifier and
                // "=".
                lines.Add(id.ToLowerInvariant() + "=" + value?.Trim().ToLowerInvariant());
            }
            // Ordinal sorting fixes the order however category.Entries enumerates, so reordering
            // entries in Init gives the same code.
            lines.Sort(System.StringComparer.Ordinal);
            // A 32-bit FNV-1a hash: start from its offset basis, then for each UTF-16 char xor it
            // in and multiply by the FNV prime. In C#'s default unchecked context the uint product
            // wraps modulo 2^32 instead of throwing.
            uint hash = 2166136261;
            // The lines are joined with '|' first, so the hash covers the boundaries between lines
            // as well as their text.
            foreach (char character in string.Join("|", lines))
                hash = (hash ^ character) * 16777619;
            // Prints the high and low 16 bits as four uppercase hex digits each, around a dash: a
            // hash of 0x1234ABCD becomes 1234-ABCD. Equal settings always give equal codes.
            // Different settings usually, though not always, give different ones, since 32 bits
            // can collide.
            return $"{hash >> 16:X4}-{hash & 0xFFFF:X4}";
        }

        /// <summary>
        /// Set by Init before any Num or RankEntry call, both of which dereference it.
        /// </summary>
        static MelonPreferences_Category category = null;
        /// <summary>
        /// Holds only entries made through Num. The case-insensitive comparer lets
        /// Number("pressunits", ...) find PressUnits. Entries created straight into fields are
        /// absent.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, MelonPreferences_Entry<float>> numbers =
            new(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds only RankEntry entries; DocUnlockRank is not in it.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, MelonPreferences_Entry<string>> ranks =
            new(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Uses indexer assignment rather than Add, so registering the same key twice replaces the
        /// dictionary entry instead of throwing.
        /// </summary>
        static void Num(string key, float value, string label, string description)
            => numbers[key] = category.CreateEntry(key, value, label, description);

        /// <summary>
        /// Same pattern as Num, for rank names kept as strings.
        /// </summary>
        static void RankEntry(string key, string value, string label, string description)
            => ranks[key] = category.CreateEntry(key, value, label, description);

        /// <summary>
        /// Returns the stored value only when the key was registered through Num and the value is
        /// finite and within min..max inclusive; otherwise it returns the fallback, never a clamped
        /// value. For example, with bounds 1 to 10 and fallback 3, a stored 7 gives 7, while 12 or
        /// NaN give 3. The fallback itself is not range-checked.
        /// </summary>
        public static float Number(string key, float fallback, float min, float max)
        {
            if (!numbers.TryGetValue(key, out var entry))
                return fallback;
            float value = entry.Value;
            return float.IsFinite(value) && value >= min && value <= max ? value : fallback;
        }

        /// <summary>
        /// Rounds after Number's check, using Math.Round's default ties-to-even: 2.5 gives 2 and
        /// 3.5 gives 4. The int fallback and bounds pass through float on the way.
        /// </summary>
        public static int Count(string key, int fallback, int min, int max) => (int)System.Math.Round(Number(key, fallback, min, max));

        /// <summary>
        /// Item prices by key, 1 to 999 inclusive; anything else gives the fallback.
        /// </summary>
        public static float ItemPrice(string key, float fallback) => Number(key, fallback, 1f, 999f);
        /// <summary>
        /// This key-based overload rejects values above 99999, whereas the entry-based MachinePrice
        /// caps them at 99999.
        /// </summary>
        public static float MachinePrice(string key, float fallback) => Number(key, fallback, 1f, 99999f);

        /// <summary>
        /// Whole in-game minutes from a Num entry, 1 to 1440 inclusive. For example, 0, a negative
        /// value or 1500 give the fallback.
        /// </summary>
        public static int Minutes(string key, int fallback) => Count(key, fallback, 1, 1440);

        /// <summary>
        /// Looks up the raw text in ranks, trims it and parses it case-insensitively. An
        /// unregistered key, a null value or an unknown name gives the fallback.
        /// </summary>
        public static S1API.Leveling.Rank RankSetting(string key, S1API.Leveling.Rank fallback)
        {
            return ranks.TryGetValue(key, out var entry)
                && System.Enum.TryParse(entry.Value?.Trim(), true, out S1API.Leveling.Rank rank)
                ? rank : fallback;
        }

        /// <summary>
        /// Unlike Number, this caps high values instead of rejecting them. With the default max of
        /// 999, 1500 returns 999, while 0.5, NaN or infinity return the fallback. A value of
        /// exactly 1 is kept.
        /// </summary>
        public static float Price(MelonPreferences_Entry<float> entry, float fallback, float max = 999f)
        {
            float value = entry.Value;
            if (!float.IsFinite(value) || value < 1f)
                return fallback;
            return System.Math.Min(value, max);
        }

        /// <summary>
        /// Same rule as Price with a 99999 cap, for the machine price fields.
        /// </summary>
        public static float MachinePrice(MelonPreferences_Entry<float> entry, float fallback)
            => Price(entry, fallback, 99999f);

        /// <summary>
        /// Clamps rather than falls back: 1.3 gives 1 and -0.2 gives 0. Only NaN or infinity return
        /// the fallback, which is itself not clamped.
        /// </summary>
        public static float Addictiveness(MelonPreferences_Entry<float> entry, float fallback)
        {
            float value = entry.Value;
            return float.IsFinite(value) ? System.Math.Clamp(value, 0f, 1f) : fallback;
        }

        /// <summary>
        /// An inclusive range check with no clamping: with bounds 1 to 1440 and fallback 120, both
        /// 0 and 2000 give 120. Its argument order puts the fallback last, unlike Count and Number.
        /// </summary>
        public static int Whole(MelonPreferences_Entry<int> entry, int min, int max, int fallback)
        {
            int value = entry.Value;
            return value >= min && value <= max ? value : fallback;
        }

        /// <summary>DoctorUnlockRelationship, as the game's relationship category.</summary>
        public static Il2CppScheduleOne.NPCs.Relation.ERelationshipCategory DoctorUnlockLevel()
        {
            // Trims and parses case-insensitively. IsDefined rejects digit strings that
            // Enum.TryParse would turn into an undefined value, and Hostile is refused too. The
            // result is therefore always a defined category other than Hostile, with Friendly for
            // anything rejected.
            return System.Enum.TryParse(DoctorUnlockRelationship.Value?.Trim(), true,
                       out Il2CppScheduleOne.NPCs.Relation.ERelationshipCategory level)
                && System.Enum.IsDefined(typeof(Il2CppScheduleOne.NPCs.Relation.ERelationshipCategory), level)
                && level != Il2CppScheduleOne.NPCs.Relation.ERelationshipCategory.Hostile
                ? level
                : Il2CppScheduleOne.NPCs.Relation.ERelationshipCategory.Friendly;
        }

        /// <summary>
        /// Parses DocUnlockRank like RankSetting does, but straight from the field. A null, blank
        /// or unknown name falls back to Hustler, the entry's own default.
        /// </summary>
        public static S1API.Leveling.Rank UnlockRank()
        {
            return System.Enum.TryParse(DocUnlockRank.Value?.Trim(), true, out S1API.Leveling.Rank rank)
                ? rank : S1API.Leveling.Rank.Hustler;
        }

        /// <summary>
        /// Filled by Init and null until then. These fields hold the entries made with CreateEntry
        /// directly; entries made through Num and RankEntry are reachable only by key.
        /// </summary>
        public static MelonPreferences_Entry<float> MorphinePrice = null;
        public static MelonPreferences_Entry<float> HeroinPrice = null;
        public static MelonPreferences_Entry<float> MorphineAddictiveness = null;
        public static MelonPreferences_Entry<float> HeroinAddictiveness = null;
        public static MelonPreferences_Entry<float> PoppyPodsPrice = null;
        public static MelonPreferences_Entry<float> DreamSyrupPrice = null;
        public static MelonPreferences_Entry<float> HollowSaltsPrice = null;
        public static MelonPreferences_Entry<float> PoppySeedPrice = null;
        public static MelonPreferences_Entry<float> BotanicalProcessorPrice = null;
        public static MelonPreferences_Entry<float> FinishingStationPrice = null;
        /// <summary>
        /// Int entries; read them through Whole to get the bounds check.
        /// </summary>
        public static MelonPreferences_Entry<int> ProcessorMinutes = null;
        public static MelonPreferences_Entry<int> FinishingMinutes = null;
        public static MelonPreferences_Entry<int> MorphineUnitsPerCook = null;
        /// <summary>
        /// Bool and string entries, read through .Value. DoctorUnlockRelationship and DocUnlockRank
        /// have the parsers DoctorUnlockLevel and UnlockRank.
        /// </summary>
        public static MelonPreferences_Entry<bool> ShortcutRecipes = null;
        public static MelonPreferences_Entry<bool> HandsOnLoading = null;
        public static MelonPreferences_Entry<int> MorphineCookMinutes = null;
        public static MelonPreferences_Entry<int> HeroinCookMinutes = null;
        public static MelonPreferences_Entry<int> HeroinUnitsPerCook = null;
        public static MelonPreferences_Entry<bool> Overdoses = null;
        public static MelonPreferences_Entry<bool> OverdoseDeaths = null;
        public static MelonPreferences_Entry<bool> Tolerance = null;
        public static MelonPreferences_Entry<bool> Withdrawals = null;
        public static MelonPreferences_Entry<bool> DependenceSystem = null;
        public static MelonPreferences_Entry<bool> DependenceDemand = null;
        public static MelonPreferences_Entry<bool> RefuseWeakOpioids = null;
        public static MelonPreferences_Entry<bool> WithdrawalAggression = null;
        public static MelonPreferences_Entry<bool> NoTeleportAway = null;
        public static MelonPreferences_Entry<bool> OpioidOrderChoice = null;
        public static MelonPreferences_Entry<bool> DoctorPractice = null;
        public static MelonPreferences_Entry<bool> DoctorLockedRegions = null;
        public static MelonPreferences_Entry<bool> DoctorVisibleEffects = null;
        public static MelonPreferences_Entry<string> DoctorUnlockRelationship = null;
        public static MelonPreferences_Entry<bool> CustomEffects = null;
        public static MelonPreferences_Entry<bool> ScreenEffects = null;
        public static MelonPreferences_Entry<bool> NpcSpeechBubbles = null;
        public static MelonPreferences_Entry<bool> PlayerOverdoses = null;
        public static MelonPreferences_Entry<bool> PlayerOverdoseDeaths = null;
        public static MelonPreferences_Entry<string> DocUnlockRank = null;
        public static MelonPreferences_Entry<string> DrugCategory = null;
    }
}
