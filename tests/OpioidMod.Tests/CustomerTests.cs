/*
 * Tests for how customers respond to the mod's opioids, run in the shared "Mod" collection against
 * one ModFixture. Each test makes its own customers with Fresh, doses them through Doses (a
 * ConsumeProduct followed by 150 frames), and moves time on with Loader.RunFrames, counting 60
 * frames to a second. ModFixture.Capture collects the log, and the assertions read its lines
 * alongside the Tolerance, Dependence and Withdrawal records. The constructor resets the settings
 * and turns off overdose and preference rolls, and a test switches back on only the rolls it
 * needs. Dispose restores the defaults, takes the test's customers out of the world, and drops the
 * tolerance records of every id listed in ids.
 */
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Schedules;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Packaging;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.Tools;
using Il2CppScheduleOne.UI.Handover;
using MelonLoader;
using OpioidMod.Systems;
using UnityEngine;
using Xunit;

namespace OpioidMod.Tests;

/// <summary>Customers and opioids: tolerance, dependence, demand, orders, refusal, withdrawal, texts and the customer-side fixes.</summary>
[Collection("Mod")]
public sealed class CustomerTests : IDisposable
{
    /// <summary>
    /// Static because xUnit builds a new instance for each test, and the counter has to keep NPC
    /// ids and names unique across the whole run.
    /// </summary>
    private static int made;
    private readonly ModFixture mod;
    /// <summary>
    /// Customers this test created that are still in the world; Remove takes each one out of this
    /// list as well.
    /// </summary>
    private readonly List<Customer> fresh = new();
    /// <summary>
    /// Ids whose tolerance records Dispose deletes. It includes existing game customers a test
    /// doses, such as sam_carter, which are never removed from the world.
    /// </summary>
    private readonly List<string> ids = new();

    /// <summary>
    /// xUnit passes in the collection's shared fixture, so settings edited here apply to every test
    /// in the collection until they are reset.
    /// </summary>
    public CustomerTests(ModFixture mod)
    {
        this.mod = mod;
        // Clears any setting a previous test left edited, before this test's own edits are made.
        mod.Defaults();
        // No overdose and no preference rolls while doses are given, so dose counts and dependence are the test's own.
        foreach (var drug in new[] { "Percocet", "Oxycodone", "Morphine", "Heroin", "LacedHeroin", "Fentanyl" })
        {
            // The keys are built from the drug name, so "Heroin" yields RiskHeroin,
            // PreferenceLikeHeroin and PreferenceDislikeHeroin.
            mod.Edit("Risk" + drug, "0.0");
            mod.Edit("PreferenceLike" + drug, "0.0");
            mod.Edit("PreferenceDislike" + drug, "0.0");
        }
    }

    /// <summary>
    /// xUnit calls this after each test, even when the test failed, so one test's customers and
    /// settings do not carry over into the next.
    /// </summary>
    public void Dispose()
    {
        mod.Defaults();
        // Iterates over a copy because Remove deletes from fresh during the loop.
        foreach (var customer in fresh.ToList())
        {
            Remove(customer);
        }

        // Their records go too, so no withdrawal or text of theirs runs on into other tests.
        foreach (var id in ids)
        {
            // Skipped when no ToleranceSave instance exists.
            ToleranceSave.Instance?.Customers.Remove(id);
        }
    }

    /// <summary>Takes a test's own customer out of the world again, and out of the affinities kept for the next save.</summary>
    private void Remove(Customer customer)
    {
        fresh.Remove(customer);
        // Taking the customer out of the unlocked list and the NPC registry means nothing looked
        // up later through either one can still find it.
        Customer.UnlockedCustomers.Remove(customer);
        NPCManager.NPCRegistry.Remove(customer.NPC);
        OpioidAffinitySave.Instance?.Customers.Remove(customer.NPC.ID);
        // Object.Destroy only takes effect when the frame ends (Time.Advance first runs
        // Object.EndOfFrame), so the object is still there until the next frame runs.
        UnityEngine.Object.Destroy(customer.gameObject);
    }

    /// <summary>A new unlocked customer who likes no product and won't buy cocaine, so opioids lead their list.</summary>
    private Customer Fresh(Vector3 at)
    {
        // The pre-increment makes the first customer number 1; the third call gives the id
        // test_customer_3 and the name Tess Buyer3.
        int n = ++made;
        var npc = NPC.Create<NPC>($"test_customer_{n}", "Tess", "Buyer" + n, at);
        var data = ScriptableObject.CreateInstance<CustomerData>();
        // An affinity of -1 for cocaine is what takes cocaine out of this customer's list.
        data.DefaultAffinityData.ProductAffinities.Add(new ProductTypeAffinity { DrugType = EDrugType.Cocaine, Affinity = -1f });
        var customer = Customer.Attach(npc, data, true);
        fresh.Add(customer);
        ids.Add(npc.ID);
        return customer;
    }

    /// <summary>
    /// The cast throws if the id names an item that is not a ProductDefinition.
    /// </summary>
    private static ProductDefinition Product(string id) => (ProductDefinition)Registry.GetItem(id);

    /// <summary>
    /// A single unit of the product at its default values, made new on each call, so no two doses
    /// share an instance.
    /// </summary>
    private static ProductItemInstance Unit(string id) => (ProductItemInstance)Product(id).GetDefaultInstance(1);

    /// <summary>Doses as the game does, a use each, with time for the use and the two-second dose dedupe between them.</summary>
    private static void Doses(Customer customer, string id, int count)
    {
        // Four doses, for example, cost 4 × 150 = 600 frames, which is 10 s of game time.
        for (int i = 0; i < count; i++)
        {
            customer.ConsumeProduct(Unit(id));
            // At 60 frames a second this is 2.5 s, long enough for the use to finish and to get
            // past the two-second dedupe before the next dose.
            Loader.RunFrames(150);
        }
    }

    private static void ListOurProducts()
    {
        // The six mod products, marked discovered in the ProductManager; tests that look at orders
        // call this before generating them.
        foreach (var id in new[] { "opioidmod:percocet", "opioidmod:oxycodone", "opioidmod:morphine", "opioidmod:heroin", "opioidmod:lacedheroin", "opioidmod:fentanyl" })
        {
            NetworkSingleton<ProductManager>.Instance.DiscoverProduct(id);
        }
    }

    /// <summary>
    /// The number of occurrences of text in log, found by splitting the log on it. The log "a X b
    /// X" splits into 3 pieces on "X", giving 2; a log without the text gives 1 piece, so 0.
    /// </summary>
    private static int Count(string log, string text) => log.Split(text).Length - 1;


    // ---- jobs ----

    [Fact]
    public void DosesClimbTheLadderAndTheRecordsSurviveASave()
    {
        // The like roll is set to certain for heroin, because the constructor turned every
        // preference roll off.
        mod.Edit("PreferenceLikeHeroin", "100.0");
        var customer = Fresh(new Vector3(30f, 0f, 30f));
        string id = customer.NPC.ID;
        string log = ModFixture.Capture(() =>
        {
            Doses(customer, "opioidmod:heroin", 4);
            // The game's own use path, called again within the dedupe: not a second dose.
            customer.ConsumeProduct(Unit("opioidmod:heroin"));
            Unit("opioidmod:heroin").ApplyEffectsToNPC(customer.NPC);
            Loader.RunFrames(150);
        });
        // Five doses are recorded: the four from Doses and the one from the extra ConsumeProduct.
        // ApplyEffectsToNPC comes within two seconds of that last dose and adds nothing.
        Assert.Equal(5, Count(log, $"Tolerance: recorded opioidmod:heroin dose for {id};"));
        Assert.Contains($"Opioid preference: {customer.NPC.FullName} likes opioids (20).", log);
        Assert.Contains($"Dependence: {customer.NPC.FullName} is now Regular", log);
        Assert.True(Tolerance.TryGet(id, out var entry));
        Assert.Equal(2f, entry.Points);

        // Time without a dose brings tolerance down: one level per recovery period.
        mod.Edit("ToleranceRecoverySeconds", "60.0");
        // This runs 61 s, a second more than one 60 s recovery period, so at least one level has
        // had time to wear off.
        Loader.RunFrames(61 * 60);
        Assert.True(entry.Points < 2f);
        // The values are saved before the save and load, so the restored record can be compared
        // with them.
        float points = entry.Points, dependence = entry.Dependence;
        var stage = Dependence.StageOf(id);

        string again = ModFixture.Capture(() =>
        {
            // Removing the customer first means the record found after the load has to come from
            // the save, not from a live customer. Its id stays in ids, so Dispose still deletes
            // the record.
            Remove(customer);
            SaveManager.SaveGame();
            LoadManager.LoadGame(mod.Save);
            Loader.RunFrames(10);
        });
        Assert.Matches(@"Tolerance: restored \d+ customer records\.", again);
        Assert.True(Tolerance.TryGet(id, out var restored));
        // A different object holding the same values shows that the record was read back from the
        // save, not left over in memory.
        Assert.NotSame(entry, restored);
        Assert.Equal(points, restored.Points);
        Assert.Equal(dependence, restored.Dependence);
        Assert.Equal(50f, restored.OpioidPreference);
        Assert.Equal(stage, Dependence.StageOf(id));
    }

    [Fact]
    public void PreferenceAndToleranceMoveEnjoymentAndTheOfferChance()
    {
        mod.Edit("PreferenceLikeOxycodone", "100.0");
        var customer = Fresh(new Vector3(32f, 0f, 30f));
        var oxy = Product("opioidmod:oxycodone");
        var offer = new Il2CppSystem.Collections.Generic.List<ItemInstance>();
        offer.Add(Unit("opioidmod:oxycodone"));
        // The chance before any dose, used as the baseline the tolerant chance must fall below.
        float chance = customer.GetOfferSuccessChance(offer, 150f);

        Doses(customer, "opioidmod:oxycodone", 6);

        // The game's own enjoyment, which the liking also raises through the affinity.
        OfferLog.Bypass = true;
        float byQuality = customer.GetProductEnjoyment(oxy, EQuality.Standard);
        float plain = customer.GetProductEnjoyment(oxy);
        OfferLog.Bypass = false;

        // A liking raises the appeal by up to 35 %; then 1.5 points against strength 2 are half
        // weak, so the appeal sits half-way to 0.45.
        Assert.True(Tolerance.TryGet(customer.NPC.ID, out var entry) && entry.OpioidPreference > 0f);
        // A preference of 50 gives 1 + 0.5 × 0.35 = 1.175.
        float liking = 1f + entry.OpioidPreference / 100f * 0.35f;
        // The 0.725 is the midpoint between full appeal, 1, and 0.45: (1 + 0.45) / 2. The
        // comparison uses three decimal places.
        Assert.Equal(Mathf.Clamp01(byQuality * liking) * 0.725f, customer.GetProductEnjoyment(oxy, EQuality.Standard), 3);
        Assert.Equal(Mathf.Clamp01(plain * liking) * 0.725f, customer.GetProductEnjoyment(oxy), 3);
        Assert.True(customer.GetOfferSuccessChance(offer, 150f) < chance);
    }

    [Fact]
    public void DependentCustomersOrderMoreOftenPayMoreAndStayAddicted()
    {
        ListOurProducts();
        var customer = Fresh(new Vector3(34f, 0f, 30f));
        string name = customer.NPC.FullName;
        var heroin = Product("opioidmod:heroin");
        float enjoyment = customer.GetProductEnjoyment(heroin);
        // The base price raised by enjoyment and then by 30 %. Without a premium the customer
        // should refuse this counteroffer.
        float price = heroin.Price * (1f + enjoyment) * 1.3f;
        Assert.False(customer.EvaluateCounteroffer(heroin, 1, price));

        string log = ModFixture.Capture(() =>
        {
            Doses(customer, "opioidmod:heroin", 9);
            // Addiction is set low on purpose, so the log line saying it is held at 90 has to
            // raise it.
            customer.CurrentAddiction = 0.3f;
            // These two calls trigger the demand checks, and the frames after them give the held
            // addiction 11 s to be applied.
            customer.IsDealTime();
            customer.TryGenerateContract(null);
            Loader.RunFrames(11 * 60);
        });

        Assert.Equal(DependenceStage.Dependent, Dependence.StageOf(customer.NPC.ID));
        // The regular count is written as [1-3] because the customer's own ordering days are not
        // fixed by the test.
        Assert.Matches($@"Demand: {name} \(Dependent\) orders on 6 days a week instead of [1-3]\.", log);
        Assert.Matches($@"Demand: {name} \(Dependent\) wants \d+ x opioidmod:\w+ for \$\d+ \(\+40 ?% on \$\d+\)\.", log);
        Assert.Contains($"Demand: {name} is Dependent; their addiction is held at 90", log);
        Assert.True(customer.CurrentAddiction >= 0.9f);
        // The 40% premium makes the same price feel fair.
        Assert.True(customer.EvaluateCounteroffer(heroin, 1, heroin.Price * (1f + customer.GetProductEnjoyment(heroin)) * 1.3f));
    }

    [Fact]
    public void OrdersAimAtAStrengthThatFitsTheirTolerance()
    {
        ListOurProducts();
        var customer = Fresh(new Vector3(36f, 0f, 30f));
        Doses(customer, "opioidmod:heroin", 9);
        var rewritten = new List<string>();
        // Contract generation is random, so up to 40 attempts are made, and the loop stops at the
        // first order the mod rewrites.
        for (int i = 0; i < 40 && rewritten.Count == 0; i++)
        {
            // Clearing the offered contract lets each attempt generate a new one.
            customer.OfferedContractInfo = null;
            string log = ModFixture.Capture(() => customer.TryGenerateContract(null));
            var line = log.Split('\n').FirstOrDefault(l => l.Contains("Orders: " + customer.NPC.FullName) && l.Contains(" instead of "));
            if (line != null)
            {
                rewritten.Add(line);
                // The rewritten log line must name the same quantity and product as the first
                // entry of the contract actually offered.
                var entry = customer.OfferedContractInfo.Products.entries[0];
                Assert.Contains($"wants {entry.Quantity} x {entry.ProductID} for $", line);
                Assert.True(Opioids.Strength(entry.ProductID) >= 3);
            }
        }

        Assert.NotEmpty(rewritten);
    }

    [Fact]
    public void TooTolerantCustomersRefuseWeakOpioidsAndEachOfferIsLoggedOnce()
    {
        ListOurProducts();
        var customer = Fresh(new Vector3(38f, 0f, 30f));
        string name = customer.NPC.FullName;
        var percs = Product("opioidmod:percocet");

        // The doses are logged too: the customer may order on their own while they take them.
        string log = ModFixture.Capture(() =>
        {
            // The test treats eight oxycodone doses as enough to reach tolerance 2.00, which the
            // refusal lines below quote.
            Doses(customer, "opioidmod:oxycodone", 8);
            var orderable = customer.GetOrderableProductsWithQuantities(null);
            // Strengths 1 and 2 are the weak opioids, and the order list must drop them at this
            // tolerance while still offering heroin.
            Assert.DoesNotContain(orderable, t => Opioids.Strength(t.Item1.ID) is 1 or 2);
            Assert.Contains(orderable, t => t.Item1.ID == "opioidmod:heroin");

            // Percs are refused even at $1, so the refusal comes from tolerance, not from the
            // price.
            Assert.False(customer.EvaluateCounteroffer(percs, 1, 1f));

            var screen = Singleton<HandoverScreen>.Instance;
            var offer = new Il2CppSystem.Collections.Generic.List<ItemInstance>();
            offer.Add(Unit("opioidmod:percocet"));
            // The unit goes onto the handover screen's customer items too, so the screen holds
            // what is being offered.
            screen.CustomerItems.Add(offer[0]);
            // This method takes the offered items and a price, here $40, and its outcome shows up
            // in LastOfferAccepted and in the offer log lines.
            customer.Method_Private_Void_List_1_ItemInstance_Single_0(offer, 40f);
        });

        Assert.Contains($"Refusal: {name} won't order", log);
        Assert.Matches($@"Refusal: {name} \(\w+\) turned down a counteroffer of Percs", log);
        Assert.Contains($"Counteroffer (opioid): {name} (", log);
        Assert.Contains("-> refused (", log);
        Assert.False(customer.LastOfferAccepted);
        Assert.Matches($@"Refusal: {name} \(\w+\) refused your offer of Percs \(tolerance 2.00\)", log);
        // The dialogue the NPC shows in the world must be the exact quoted text after "tolerance
        // 2.00): " in the refusal line.
        Assert.Equal(customer.NPC.WorldSpaceDialogue, log.Split("refused your offer of Percs (tolerance 2.00): \"")[1].Split('"')[0]);
        // A single offer must produce exactly one offer line, even though several refusal paths
        // run for it.
        Assert.Equal(1, Count(log, "Offer (opioid): "));
        Assert.Matches($@"Offer \(opioid\): {name} \(\w+, tolerance 2.00, preference -?\d+\): ", log);
        Assert.Contains("1 x Percocet for $40 -> refused (chance 0%; the game's ", log);
        Assert.Contains("Percs too weak at tolerance 2.00).", log);
    }

    [Fact]
    public void WithdrawalStepsUpCostsRelationshipSendsThemLookingAndADoseEndsIt()
    {
        // 0.05 of a day is the 72 s given below, so a game day lasts 1440 s here, and a 0.2-day
        // step is 288 s.
        mod.Edit("WithdrawalOnsetDaysDependent", "0.05");
        mod.Edit("WithdrawalStepDays", "0.2");
        mod.Edit("CustomerTextFrequency", "3.0");
        // With no gap between texts, frequency is the only thing holding texts back during this
        // test.
        mod.Edit("CustomerTextGapHours", "0.0");
        ListOurProducts();
        var customer = Fresh(new Vector3(12f, 0f, 12f));
        string name = customer.NPC.FullName;
        Doses(customer, "opioidmod:heroin", 9);
        // Relationship before the withdrawal, compared at the end to show it went down.
        float relation = customer.NPC.RelationData.RelationDelta;

        // Rough from 72 s, then steps of 288 s: agitated, then crazy from 648 s until 936 s, when it would end.
        string log = ModFixture.Capture(() => Loader.RunFrames(660 * 60));
        Assert.Contains($"Withdrawal: {name} (Dependent) is rough,", log);
        Assert.Contains($"Withdrawal: {name} (Dependent) is agitated,", log);
        Assert.Matches($@"Withdrawal: {name} came looking for you \(\d+ m away\)\.", log);
        Assert.Contains($"Withdrawal: {name} (Dependent) is crazy,", log);
        Assert.Contains($"Texts: {name} texted you (wd.", log);
        // Step 3 is the crazy stage, the third after rough and agitated.
        Assert.Equal(3, Withdrawal.StepOf(customer.NPC.ID));

        // Crazy, they take an opioid offer 45 % more readily than they would without withdrawals
        // (their surge premium, which also moves the price they feel, set aside).
        mod.Edit("WithdrawalSurgePremium", "0.0");
        var offer = new Il2CppSystem.Collections.Generic.List<ItemInstance>();
        offer.Add(Unit("opioidmod:heroin"));
        float withdrawing = customer.GetOfferSuccessChance(offer, 400f);
        mod.Edit("CustomerWithdrawals", "false");
        float without = customer.GetOfferSuccessChance(offer, 400f);
        mod.Edit("CustomerWithdrawals", "true");
        mod.Edit("WithdrawalSurgePremium", "25.0");
        // Math.Min caps the expected value at certainty; a chance of 0.8 without withdrawals gives
        // 1.16, so 1 is expected.
        Assert.Equal(Math.Min(1f, without * 1.45f), withdrawing, 3);

        // You turn down their texted orders, walk off whenever they come asking and stand by them: they swing, and hit you.
        var player = Player.Local;
        var home = player.transform.position;
        try
        {
            string swing = ModFixture.Capture(() =>
            {
                // Up to 130 rounds, each ending once the customer turns to combat. Every round
                // steps the player 8 m away for one frame (walking off) and then 1 m from the
                // customer for 2 s (standing by them).
                for (int i = 0; i < 130 && !customer.NPC.Behaviour.CombatBehaviour.Enabled; i++)
                {
                    // A cleared contract means the customer has no accepted order at the start of
                    // each round.
                    customer.OfferedContractInfo = null;
                    player.transform.position = customer.NPC.transform.position + new Vector3(8f, 0f, 0f);
                    Loader.RunFrames(1);
                    player.transform.position = customer.NPC.transform.position + new Vector3(1f, 0f, 0f);
                    Loader.RunFrames(120);
                }
            });
            Assert.Contains($"Withdrawal: {name} lost it and took a swing at you.", swing);
            Assert.True(player.Health.CurrentHealth < 100f);
        }
        finally
        {
            // You get away, and the fight is over.
            player.transform.position = home + new Vector3(0f, 0f, -30f);
            Loader.RunFrames(1);
            player.transform.position = home;
            player.Health.Revive();
        }

        string served = ModFixture.Capture(() =>
        {
            Doses(customer, "opioidmod:heroin", 1);
            // 40 s lets the dose take effect and lets the relief text through.
            Loader.RunFrames(40 * 60);
        });
        Assert.Contains($"Withdrawal: {name} was crazy and got a dose; it's over.", served);
        Assert.Contains($"Texts: {name} texted you (relief.", served);
        Assert.Equal(0, Withdrawal.StepOf(customer.NPC.ID));
        // The relationship must end lower than before the withdrawal, even though the dose ended
        // it.
        Assert.True(customer.NPC.RelationData.RelationDelta < relation);
    }

    [Fact]
    public void CustomerTextsAreSentFromTheCustomerInTheirVoiceWithAGap()
    {
        mod.Edit("CustomerTextFrequency", "3.0");
        var customer = Fresh(new Vector3(40f, 0f, 30f));
        string name = customer.NPC.FullName;
        // Past the cap on texts from everyone in a minute and a half.
        Loader.RunFrames(91 * 60);
        string log = ModFixture.Capture(() =>
        {
            Doses(customer, "opioidmod:heroin", 6);
            Loader.RunFrames(80 * 60);
        });

        // Several moments offered a text; the gap lets one through.
        Assert.Equal(1, Count(log, $"Texts: {name} texted you ("));
        // The text of the logged line, cut between its opening parenthesis and the quote that
        // begins the message.
        string line = log.Split($"Texts: {name} texted you (")[1].Split("\": \"")[0];
        var history = customer.NPC.MSGConversation.messageHistory;
        Assert.Single(history);
        Assert.Contains($"\"{history[0]}\"", log);
        // Only a customer with the casual voice is checked for a message written all in lowercase.
        if (TextStyle.VoiceOf(customer.NPC.ID) == TextStyle.Casual)
        {
            Assert.Equal(history[0].ToLowerInvariant(), history[0]);
        }
    }

    [Fact]
    public void OpioidAffinityIsOnEveryCustomerAndSurvivesASave()
    {
        // Existing game customers, one unlocked and one locked, showing that the opioid affinity
        // is there on customers the test did not make.
        var sam = Customer.UnlockedCustomers.First(c => c.NPC.ID == "sam_carter");
        var pat = Customer.LockedCustomers.First(c => c.NPC.ID == "pat_quinn");
        Assert.Contains(pat.currentAffinityData.ProductAffinities, a => a.DrugType == CustomerAffinity.OurType);
        // A dose he likes gives him an opioid preference, which becomes his affinity for our drug.
        mod.Edit("PreferenceLikeHeroin", "100.0");
        // Sam's id goes into ids so that Dispose deletes his tolerance record; as a game customer
        // he is not in fresh and stays in the world.
        ids.Add(sam.NPC.ID);
        Doses(sam, "opioidmod:heroin", 1);
        Assert.True(Tolerance.TryGet(sam.NPC.ID, out var entry) && entry.OpioidPreference > 0f);
        // The preference is scaled to an affinity, so a preference of 50 should read back as 0.5.
        float liking = entry.OpioidPreference / 100f;
        Assert.Equal(liking, sam.currentAffinityData.GetAffinity(CustomerAffinity.OurType), 3);

        string log = ModFixture.Capture(() =>
        {
            SaveManager.SaveGame();
            LoadManager.LoadGame(mod.Save);
            Loader.RunFrames(10);
        });

        // Sam is looked up again after the load, so the check reads whichever customer the load
        // left registered.
        sam = Customer.UnlockedCustomers.First(c => c.NPC.ID == "sam_carter");
        Assert.Equal(liking, sam.currentAffinityData.GetAffinity(CustomerAffinity.OurType), 3);
        // Four saved preferences are expected, and between one and four of them likes.
        Assert.Matches(@"Customers: restored 4 of 4 saved opioid preferences \([1-4] like", log);
    }

    [Fact]
    public void CustomersNearYouWalkInsteadOfTeleportingAndTheWarpHappensOutOfRange()
    {
        // In the alley behind the Laundromat, which the Big Humanoid walking map doesn't reach.
        var customer = Fresh(new Vector3(20f, 0f, -14f));
        var agent = customer.NPC.Movement._agent;
        var player = Player.Local;
        var home = player.transform.position;
        var far = new Vector3(90f, 0f, 90f);
        try
        {
            string log = ModFixture.Capture(() =>
            {
                // With the player in range, the far warp must be stopped and the switch to the Big
                // agent held back, which the position and agent type checks below confirm.
                customer.NPC.Movement.Warp(far, Quaternion.identity);
                customer.NPC.Movement.SetAgentType(NPCMovement.EAgentType.Big);
                Loader.RunFrames(30);
            });
            Assert.Equal(new Vector3(20f, 0f, -14f), customer.NPC.transform.position);
            Assert.Contains($"No teleporting away: stopped {customer.NPC.FullName} being teleported", log);
            Assert.Contains($"No teleporting away: {customer.NPC.FullName} stays on the walking map they're on; the Big map", log);
            Assert.Equal(NavMeshUtility.GetNavMeshAgentID("Humanoid"), agent.agentTypeID);

            // A building whose door is at (6, 0, 20), used to check that the enter animation
            // leaves a customer near the player outside.
            var building = new GameObject("Shop").AddComponent<NPCEnterableBuilding>();
            var door = new GameObject("Door").AddComponent<StaticDoor>();
            door.transform.position = new Vector3(6f, 0f, 20f);
            door.AccessPoint = door.transform;
            building.Doors.Add(door);
            var stay = new GameObject("Stay").AddComponent<NPCEvent_StayInBuilding>();
            stay.npc = customer.NPC;
            stay.Building = building;
            stay.PlayEnterAnimation();
            Assert.False(customer.NPC.isInBuilding);

            // Sending the player 200 m out on both axes takes the customer out of range, so the
            // held warp and the held agent switch are carried out.
            player.transform.position = new Vector3(-200f, 0f, -200f);
            string later = ModFixture.Capture(() => Loader.RunFrames(45));
            Assert.Equal(far, customer.NPC.transform.position);
            Assert.Contains($"No teleporting away: {customer.NPC.FullName} is out of range now", later);
            // Where the deferred warp put them the Big map reaches, so the kept switch is made.
            Assert.Contains($"No teleporting away: {customer.NPC.FullName} is back on the Big walking map", later);
            Assert.Equal(NavMeshUtility.GetNavMeshAgentID("Big Humanoid"), agent.agentTypeID);
        }
        finally
        {
            player.transform.position = home;
        }
    }

    [Fact]
    public void AWithdrawingCustomerWaitsWhileTheClipboardIsOpen()
    {
        mod.Edit("WithdrawalOnsetDaysDependent", "0.05");
        // The customer starts 1.5 m from the player, close enough to ask for product straight
        // away.
        var customer = Fresh(Player.Local.transform.position + new Vector3(1.5f, 0f, 0f));
        string name = customer.NPC.FullName;
        Doses(customer, "opioidmod:heroin", 9);
        // 75 s goes past the 72 s onset, which puts the customer on withdrawal step 1.
        Loader.RunFrames(75 * 60);
        Assert.Equal(1, Withdrawal.StepOf(customer.NPC.ID));

        var clipboard = Singleton<ManagementClipboard>.Instance;
        var request = customer.NPC.Behaviour.RequestProductBehaviour;
        string log = ModFixture.Capture(() =>
        {
            clipboard.IsOpen = true;
            customer.RequestProduct(Player.Local);
            Loader.RunFrames(5);
            // While the clipboard is open, the request stays enabled and waits.
            Assert.True(request.Enabled);
            clipboard.IsOpen = false;
            Loader.RunFrames(5);
        });
        Assert.Contains($"Withdrawal: {name} waits for you to finish with the clipboard before asking for anything.", log);
        Assert.Contains($"Withdrawal: {name} stops waiting; you're off the clipboard.", log);
        // Once the clipboard closes, the request ends and a conversation opens in its place.
        Assert.False(request.Enabled);
        Assert.True(customer.NPC.DialogueHandler.IsDialogueInProgress);
    }

    [Fact]
    public void OpioidsCantBeMixed()
    {
        var station = new GameObject("Mixer").AddComponent<MixingStation>();
        var cocaine = (ProductItemInstance)Product("cocaine").GetDefaultInstance(1);
        string log = ModFixture.Capture(() =>
        {
            // Cocaine is accepted in the product slot, while morphine is turned away there but
            // accepted as a mixer.
            Assert.True(station.ProductSlot.DoesItemMatchHardFilters(cocaine));
            Assert.False(station.ProductSlot.DoesItemMatchHardFilters(Unit("opioidmod:morphine")));
            Assert.True(station.MixerSlot.DoesItemMatchHardFilters(Unit("opioidmod:morphine")));
            station.MixerSlot.SetStoredItem(Registry.GetItem("cuke").GetDefaultInstance(1));
            station.ProductSlot.SetStoredItem(cocaine);
            Assert.True(station.CanStartMix());
            station.ProductSlot.SetStoredItem(Unit("opioidmod:morphine"));
            // The same mixer and station cannot start a mix once morphine is in the product slot.
            Assert.False(station.CanStartMix());
        });
        Assert.Contains("Mixing Station: opioids can't be mixed", log);
        Assert.Contains("Mixing Station: an opioid is in a station's product slot, so that mix can't start.", log);
    }

    [Fact]
    public void CustomersEatTabletsAndSnortPowdersAndYouSwallowTablets()
    {
        // The start log must not report that the use animation was switched off, because the two
        // animation checks below rely on it.
        Assert.DoesNotContain("use animation for our drugs is off", mod.StartLog);
        var customer = Fresh(new Vector3(44f, 0f, 30f));
        var use = customer.NPC.Behaviour.ConsumeProductBehaviour;
        customer.ConsumeProduct(Unit("opioidmod:oxycodone"));
        // One frame is enough for the use behaviour to choose its animation; the 150 frames after
        // it let the use and the dedupe finish before the next dose.
        Loader.RunFrames(1);
        Assert.Equal("Eat", use.Animation);
        Loader.RunFrames(150);
        customer.ConsumeProduct(Unit("opioidmod:heroin"));
        Loader.RunFrames(1);
        Assert.Equal("Snort", use.Animation);
        Loader.RunFrames(150);
        // The product keeps its own drug type once the use is over.
        Assert.NotEqual(EDrugType.Cocaine, Product("opioidmod:heroin").DrugTypes[0].DrugType);

        var tablet = Product("opioidmod:oxycodone").ConsumeAnimation;
        Assert.Equal("OpioidMod_TabletConsumeAnimation", tablet.gameObject.name);
        // The tablet animation has no third-person equippable, and percocet shares the same
        // animation object as oxycodone.
        Assert.Null(tablet._thirdPersonEquippable);
        Assert.Same(tablet, Product("opioidmod:percocet").ConsumeAnimation);
    }

    [Fact]
    public void OurLooseProductTakesCocainesColliderAndTheSafetyNetPacksIt()
    {
        var go = new GameObject("opioidmod product");
        // The product is built while inactive and switched on inside the capture, so whatever runs
        // when it activates is logged.
        go.SetActive(false);
        var ours = new GameObject("opioidmod:oxycodone_Loose");
        ours.transform.SetParent(go.transform, false);
        var box = ours.AddComponent<BoxCollider>();
        go.AddComponent<ProductVisualsSetter>().VisualsContainer = ours.transform;
        var visuals = new GameObject("CocaineVisuals");
        visuals.transform.SetParent(go.transform, false);
        var powder = new GameObject("Cocaine");
        powder.transform.SetParent(visuals.transform, false);
        // Cocaine's collider starts disabled, so that enabling it can be checked afterwards.
        var theirs = powder.AddComponent<SphereCollider>();
        theirs.enabled = false;
        visuals.AddComponent<CocaineVisualsSetter>().VisualsContainer = powder.transform;
        var product = go.AddComponent<FunctionalProduct>();

        // A copy of the jar's packaging, with a trigger box named Inside added as a child.
        var package = UnityEngine.Object.Instantiate(((PackagingDefinition)Registry.GetItem("jar")).FunctionalPackaging.gameObject);
        package.transform.position = new Vector3(50f, 0f, 50f);
        var inside = new GameObject("Inside");
        inside.transform.SetParent(package.transform, false);
        inside.AddComponent<BoxCollider>().isTrigger = true;

        string log = ModFixture.Capture(() =>
        {
            go.SetActive(true);
            product.Initialize(null, Unit("opioidmod:oxycodone"), package.transform, false);
            // 40 frames give the collider swap and the packing time to happen.
            Loader.RunFrames(40);
        });
        Assert.Contains("Packaging: opioidmod:oxycodone uses cocaine's collider (1) instead of the oversized box.", log);
        Assert.True(theirs.enabled);
        Assert.False(box.enabled);
        Assert.Contains(product, package.GetComponent<FunctionalPackaging>().PackedProducts);
    }

    [Fact]
    public void ModRecipesGradeTheirOutputAndTheDrierTakesThePoppy()
    {
        var purify = Resources.FindObjectsOfTypeAll<StationRecipe>().First(r => r.RecipeID == "opioidmod:purify-morphine");
        var inputs = new Il2CppSystem.Collections.Generic.List<ItemInstance>();
        inputs.Add(new ProductItemInstance(Product("opioidmod:morphine"), 1, EQuality.Poor, null));
        inputs.Add(Registry.GetItem("acid").GetDefaultInstance(1));
        // Poor morphine and acid give Standard; the same recipe with Premium morphine gives
        // Heavenly.
        Assert.Equal(EQuality.Standard, purify.CalculateQuality(inputs));
        inputs[0] = new ProductItemInstance(Product("opioidmod:morphine"), 1, EQuality.Premium, null);
        Assert.Equal(EQuality.Heavenly, purify.CalculateQuality(inputs));

        var poppy = (QualityItemInstance)Registry.GetItem("opioidmod_opiumpoppy").GetDefaultInstance(1);
        Assert.True(ItemFilter_Dryable.IsItemDryable(poppy));
        var rack = new GameObject("Rack").AddComponent<DryingRack>();
        Assert.True(rack.InputSlot.DoesItemMatchHardFilters(poppy));
        // The top grade is left to the game, which dries nothing that is already Heavenly.
        poppy.Quality = EQuality.Heavenly;
        // Once the poppy is Heavenly, the dryable filter and the rack's input slot both have to
        // reject it.
        Assert.False(ItemFilter_Dryable.IsItemDryable(poppy) || rack.InputSlot.DoesItemMatchHardFilters(poppy));
    }

    // ---- rules the jobs rest on ----

    [Fact]
    public void ClientsRecordNoDosesAndWithToleranceOffOnlyDependenceBuilds()
    {
        var customer = Fresh(new Vector3(46f, 0f, 30f));
        string id = customer.NPC.ID;
        try
        {
            // As a client, a dose leaves no record; the finally block makes this a server again
            // even if the check fails.
            Il2CppFishNet.InstanceFinder.IsServer = false;
            Doses(customer, "opioidmod:heroin", 1);
            Assert.False(Tolerance.TryGet(id, out _));
        }
        finally
        {
            Il2CppFishNet.InstanceFinder.IsServer = true;
        }

        mod.Edit("Tolerance", "false");
        Doses(customer, "opioidmod:heroin", 2);
        Assert.True(Tolerance.TryGet(id, out var entry));
        Assert.Equal(0f, entry.Points);
        // With tolerance off, the two heroin doses add 8 dependence each, giving 16 with no
        // tolerance points.
        Assert.Equal(16f, entry.Dependence);
        // A product that isn't ours is no dose at all.
        customer.ConsumeProduct(Product("cocaine").GetDefaultInstance(1));
        Loader.RunFrames(150);
        // The client dose and the cocaine use are not counted, so only the two server doses
        // remain.
        Assert.Equal(2, entry.LifetimeDoses);
    }

    [Fact]
    public void AcceptedOffersLogAsAcceptedAndWithRefusalOffWeakOpioidsStillSell()
    {
        var customer = Fresh(new Vector3(48f, 0f, 30f));
        string name = customer.NPC.FullName;
        Doses(customer, "opioidmod:oxycodone", 8);
        var offer = new Il2CppSystem.Collections.Generic.List<ItemInstance>();
        offer.Add(Unit("opioidmod:heroin"));
        // Heroin offered at $1 against tolerance 2 is accepted with certainty, and no weakness is
        // mentioned.
        string log = ModFixture.Capture(() => customer.Method_Private_Void_List_1_ItemInstance_Single_0(offer, 1f));
        Assert.True(customer.LastOfferAccepted);
        Assert.Contains($"Offer (opioid): {name} (", log);
        Assert.Contains("1 x Heroin for $1 -> accepted (chance 100%", log);
        Assert.DoesNotContain("too weak", log);

        mod.Edit("RefuseWeakOpioids", "false");
        var percs = Product("opioidmod:percocet");
        // With refusal off, the same $1 Percs counteroffer succeeds, and Percs appear in the
        // orderable list again.
        Assert.True(customer.EvaluateCounteroffer(percs, 1, 1f));
        Assert.Contains(customer.GetOrderableProductsWithQuantities(null), t => t.Item1 == percs);
    }

    [Fact]
    public void ShortWarpsWarpsTowardYouAndWarpsWithTheSettingOffGoAhead()
    {
        var customer = Fresh(new Vector3(10f, 0f, 0f));
        var movement = customer.NPC.Movement;
        // A 3 m warp goes ahead, and so does the next one to (1, 0, -2).
        movement.Warp(new Vector3(13f, 0f, 0f), Quaternion.identity);
        Assert.Equal(new Vector3(13f, 0f, 0f), customer.NPC.transform.position);
        movement.Warp(new Vector3(1f, 0f, -2f), Quaternion.identity);
        Assert.Equal(new Vector3(1f, 0f, -2f), customer.NPC.transform.position);
        mod.Edit("NoTeleportAway", "false");
        // With NoTeleportAway off, a warp of 25 m goes ahead as well.
        movement.Warp(new Vector3(35f, 0f, 0f), Quaternion.identity);
        Assert.Equal(new Vector3(35f, 0f, 0f), customer.NPC.transform.position);
    }

    [Fact]
    public void ACustomerNotInWithdrawalIsNotHeldByTheClipboard()
    {
        var customer = Fresh(Player.Local.transform.position + new Vector3(1.5f, 0f, 0f));
        var clipboard = Singleton<ManagementClipboard>.Instance;
        try
        {
            clipboard.IsOpen = true;
            customer.RequestProduct(Player.Local);
            Loader.RunFrames(5);
            // Without withdrawal, the open clipboard does not hold the request, so the request is
            // already off five frames later.
            Assert.False(customer.NPC.Behaviour.RequestProductBehaviour.Enabled);
        }
        finally
        {
            clipboard.IsOpen = false;
        }
    }
}
