/*
 * Covers Doc the supplier and the doctor he introduces, from unlock to a running practice, plus
 * the phone and item screens the mod changes. Most tests run inside InNewSave, which gives each
 * test a fresh save and reloads the run's shared save afterwards, so a test's changes are left
 * behind. Helpers drive the game as play would: ranking up, saving and reloading, walking up to
 * the doctor, clicking dialogue choices and handing over product. ModFixture.Capture returns the
 * log each step wrote, so the tests can assert on its reasons and counts. The last test checks the
 * PracticeRules functions directly with worked values.
 */
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Packaging;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Phone.Messages;
using Il2CppScheduleOne.UI.Phone.ProductManagerApp;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Product;
using MelonLoader;
using OpioidMod.Systems;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using GameNPC = Il2CppScheduleOne.NPCs.NPC;
using NPCManager = Il2CppScheduleOne.NPCs.NPCManager;

namespace OpioidMod.Tests;

/// <summary>Doc, Dr. Okoro and his practice, the phone and the item screens.</summary>
[Collection("Mod")]
public sealed class DoctorTests
{
    private readonly ModFixture mod;

    public DoctorTests(ModFixture mod)
    {
        this.mod = mod;
        mod.Defaults();
    }

    /// <summary>Runs the action in a new save of its own, then opens the run's save again.</summary>
    private void InNewSave(Action action)
    {
        // A unique folder name makes every call a brand-new game; the finally reloads the shared
        // save even when an assertion inside the action fails.
        try
        {
            LoadManager.LoadGame(Path.Combine(mod.Folder, "Doctor-" + Guid.NewGuid().ToString("N")));
            Loader.RunFrames(5);
            action();
        }
        finally
        {
            LoadManager.LoadGame(mod.Save);
            Loader.RunFrames(5);
        }
    }

    private static GameNPC Npc(string id) => NPCManager.GetNPC(id);

    private static List<string> Texts(string id) => Npc(id).MSGConversation.messageHistory;

    /// <summary>Saves the open save and loads it again, returning the log.</summary>
    private static string SaveAndLoad() => ModFixture.Capture(() =>
    {
        SaveManager.SaveGame();
        // Reloads the folder just written, so load-time checks such as unlocks run against the
        // saved state before the log is returned.
        LoadManager.LoadGame(SaveManager.SaveFolderPath);
        Loader.RunFrames(5);
    });

    /// <summary>Ranks the player up to Hustler, as play does.</summary>
    private static string RankUpToHustler() => ModFixture.Capture(() =>
    {
        // Adding XP raises the rank the way play does, so the unlock log gives a rank up as its
        // reason.
        NetworkSingleton<LevelManager>.Instance.AddXP(LevelManager.XPPerTier * LevelManager.TiersPerRank * 3);
        Loader.RunFrames(2);
    });

    [Fact]
    public void DocIsMadeAtLoadAndUnlocksAtHisRankWithHisTextProductsAndShop()
    {
        InNewSave(() =>
        {
            var doc = S1API.Entities.NPC.Get<DocSupplier>();
            Assert.False(doc.Relationship.IsUnlocked);

            // The rank-up is what unlocks Doc here: he was locked just before, and straight after
            // he has sent his first text and the morphine and heroin products are discovered.
            string log = RankUpToHustler();
            Assert.Contains("Doc unlocked (rank up: rank Hustler, needs Hustler).", log);
            Assert.True(doc.Relationship.IsUnlocked);
            Assert.StartsWith("Hey. Got your number from someone", Texts("opioidmod_doc").Last());
            Assert.Contains(ProductManager.DiscoveredProducts, p => p.ID == "opioidmod:morphine");
            Assert.Contains(ProductManager.DiscoveredProducts, p => p.ID == "opioidmod:heroin");
            var shop = ((Il2CppScheduleOne.Economy.Supplier)Npc("opioidmod_doc")).Shop;
            // Fourteen of his listings can be delivered, the same count the Deliveries app logs
            // when it wires up his entry.
            Assert.Equal(14, shop.Listings.Count(l => l.CanBeDelivered));
            Assert.Contains(shop.Listings, l => l.Item.ID == "opioidmod_narcan");
        });

        InNewSave(() =>
        {
            // With the rank set directly rather than earned, the unlock is logged as coming from
            // the save load.
            NetworkSingleton<LevelManager>.Instance.SetRank(new FullRank(ERank.Hustler, 1));
            Assert.Contains("Doc unlocked (save loaded: rank Hustler, needs Hustler).", SaveAndLoad());
        });
    }

    [Fact]
    public void OkoroStandsByTheMedicalCentreAndDocIntroducesHimOnceFriendly()
    {
        InNewSave(() =>
        {
            var doctor = DoctorNpc.Find();
            // The doctor's fixed post; the test moves him 4 m away and expects him back within
            // 0.01 m after 70 frames.
            var spot = new Vector3(-49.4f, 0f, 64f);
            Assert.True(Vector3.Distance(spot, doctor.Position) < 0.01f);
            doctor.Position += new Vector3(4f, 0f, 0f);
            Loader.RunFrames(70);
            Assert.True(Vector3.Distance(spot, doctor.Position) < 0.01f);

            RankUpToHustler();
            var doc = S1API.Entities.NPC.Get<DocSupplier>();
            // Right after the rank-up Doc is at 1.50 of 5, which is Unfriendly; the check within
            // 130 frames only logs why the doctor stays locked.
            Assert.Contains("Dr. Okoro: Doc is Unfriendly with you (1.50/5). He introduces the doctor at Friendly", ModFixture.Capture(() => Loader.RunFrames(130)));
            Assert.False(doctor.Relationship.IsUnlocked);
            // Adding 1.6 lifts Doc to 3.10, which counts as Friendly, and the next check unlocks
            // the doctor, sets Practice.Introduced and sends one text from each of them.
            doc.Relationship.Add(1.6f, false);
            string log = ModFixture.Capture(() => Loader.RunFrames(130));
            Assert.Contains("Dr. Okoro unlocked (Doc's relationship: Doc is Friendly, 3.10/5, needs Friendly).", log);
            Assert.True(doctor.Relationship.IsUnlocked && Practice.Introduced);
            Assert.StartsWith("You've been good to me", Texts("opioidmod_doc").Last());
            Assert.StartsWith("Halloway says you're serious.", Texts("opioidmod_doctor").Last());
        });

        InNewSave(() =>
        {
            NetworkSingleton<LevelManager>.Instance.SetRank(new FullRank(ERank.Hustler, 1));
            S1API.Entities.NPC.Get<DocSupplier>().Relationship.Add(2f, false);
            // Here 1.50 plus 2 gives 3.50, and the introduction is made on load instead.
            Assert.Contains("Dr. Okoro unlocked (save loaded: Doc is Friendly, 3.50/5, needs Friendly).", SaveAndLoad());
            Assert.True(Practice.Introduced);
        });
    }

    /// <summary>A save where Doc is unlocked and has introduced Dr. Okoro, loaded.</summary>
    private static void Introduce()
    {
        // Same route as the load-time introduction above: rank, friendship, then a save and reload
        // so both unlocks happen.
        NetworkSingleton<LevelManager>.Instance.SetRank(new FullRank(ERank.Hustler, 1));
        S1API.Entities.NPC.Get<DocSupplier>().Relationship.Add(2f, false);
        SaveAndLoad();
    }

    /// <summary>The player walks up to Dr. Okoro and talks to him; the dialogue box's line.</summary>
    private static string Talk()
    {
        // Puts the player on the doctor's own position before pressing Interact; one frame later
        // the dialogue canvas holds his opening line.
        Player.Local.transform.position = DoctorNpc.Find().Position;
        GameInput.Press(GameInput.ButtonCode.Interact);
        Loader.RunFrames(1);
        return Singleton<DialogueCanvas>.Instance.CurrentText;
    }

    private static string Click(int choice) => ModFixture.Capture(() =>
    {
        Singleton<DialogueCanvas>.Instance.Click(choice);
        Loader.RunFrames(1);
    });

    private static void Give(string id, int quantity, bool packaged = false)
    {
        var item = (ProductItemInstance)Il2CppScheduleOne.Registry.GetItem(id).GetDefaultInstance(quantity);
        // Packaged product is put in a baggie; OnHotbar skips packaged units, and the doctor takes
        // only loose supply.
        if (packaged) item.SetPackaging((PackagingDefinition)Il2CppScheduleOne.Registry.GetItem("baggie"));
        PlayerSingleton<PlayerInventory>.Instance.AddItemToInventory(item);
    }

    /// <summary>
    /// Counts only unpackaged units of the id, summed over all hotbar slots.
    /// </summary>
    private static int OnHotbar(string id) => PlayerSingleton<PlayerInventory>.Instance.hotbarSlots
        .Where(s => s.ItemInstance is ProductItemInstance p && p.ID == id && p.AppliedPackaging == null).Sum(s => s.Quantity);

    /// <summary>Runs game time on by about the seconds given, a hundred times faster than play.</summary>
    private static string Play(float seconds) => ModFixture.Capture(() =>
    {
        Time.timeScale = 100f;
        // Frames needed at 100× speed, truncated and then plus one so the run covers at least the
        // seconds asked: with a frame of 0.02 s, 61 s gives 61 / 2 = 30.5, so 31 frames.
        try { Loader.RunFrames((int)(seconds / (100f * Loader.FrameSeconds)) + 1); }
        finally { Time.timeScale = 1f; }
    });

    [Fact]
    public void OkoroIsHiredTakesLooseSupplyDosesReferralsAndIsSaved()
    {
        InNewSave(() =>
        {
            Introduce();
            var money = NetworkSingleton<MoneyManager>.Instance;
            // $5000 is exactly the hiring fee, so hiring leaves zero cash.
            money.cashBalance = 5000f;
            Assert.StartsWith("Halloway's friend. $5000 up front", Talk());
            Assert.Equal(2, Singleton<DialogueCanvas>.Instance.Choices.Count);
            Assert.Contains("Dr. Okoro is hired. He keeps up to 8 patients on your pills, 2 doses a day each.", Click(0));
            Assert.Equal(0f, money.cashBalance);

            money.cashBalance = 100f;
            Give("opioidmod:percocet", 6);
            Give("opioidmod:oxycodone", 2);
            Give("opioidmod:morphine", 3, packaged: true);
            Assert.StartsWith("0 patients on the books", Talk());
            // With $100 he takes 4 Percocet and nothing else: that is $25 a pill by his own text,
            // no cash is left for the Oxy, and the 3 morphine are packaged, so not loose.
            Assert.Contains("Dr. Okoro took 4 Percs, 0 Oxy and 0 morphine.", Click(1));
            Assert.Equal((0f, 2, 2), (money.cashBalance, OnHotbar("opioidmod:percocet"), OnHotbar("opioidmod:oxycodone")));
            // The 4 he leaves are the 2 Percocet and 2 Oxy still on the hotbar.
            Assert.StartsWith("4 Percs. That's $100. Keep the other 4 until you can pay for them. 0 patients", Texts("opioidmod_doctor").Last());

            // 24 doses a day gives a round every 60 s of game time (1440 / 24, see RoundInterval
            // below), so 61 s runs one round; Defaults is restored right after.
            mod.Edit("DoctorDosesPerDay", "24.0");
            string round = Play(61f);
            mod.Defaults();
            Assert.Contains("Dr. Okoro took on ", round);
            Assert.Contains("Dr. Okoro's round: 4 dosed, 0 went without, 0 referred to you. I'm out of everything.", round);
            // After a further 5 s the patient's tolerance record shows one lifetime dose.
            Play(5f);
            Assert.True(Tolerance.TryGet("pat_quinn", out var pat));
            Assert.Equal(1, pat.LifetimeDoses);

            // Setting the patient's points to 2 makes the next round refer them: the log says the
            // pills stopped working, their dependence is at least 40, and they join the unlocked
            // customers.
            pat.Points = 2f;
            mod.Edit("DoctorDosesPerDay", "24.0");
            round = Play(61f);
            mod.Defaults();
            Assert.Contains("Dr. Okoro: the pills stopped working for Pat Quinn, so he referred them to you as a new customer", round);
            // The first round used up the stock, so the other 3 patients go without, and his last
            // text and his greeting are both the empty-stock line.
            Assert.Contains("Dr. Okoro is out of your supply; his 3 patients go without until you bring more.", round);
            Assert.True(pat.Dependence >= 40f);
            Assert.Contains(Il2CppScheduleOne.Economy.Customer.UnlockedCustomers, c => c.NPC.ID == "pat_quinn");
            Assert.Equal(PracticeRules.EmptyText, Texts("opioidmod_doctor").Last());
            Assert.Equal(PracticeRules.EmptyText, Talk());

            // The totals survive the reload: $5100 is the $5000 fee plus the $100 for the
            // Percocet.
            Assert.Contains("Dr. Okoro's practice: 3 patients on the books, 1 sent your way so far. I'm out of everything. 4 doses given, $5100 paid to him so far.", SaveAndLoad());
        });
    }

    [Fact]
    public void PhoneGetsAnOpioidsSectionAndDocKeepsHisNameAndOneContact()
    {
        InNewSave(() =>
        {
            // Discovering the first opioid adds the section, and the log says so.
            string added = ModFixture.Capture(() => NetworkSingleton<ProductManager>.Instance.DiscoverProduct("opioidmod:morphine"));
            Assert.Contains("Added an Opioids section to the phone's Product Manager.", added);
            void Shown()
            {
                var section = PlayerSingleton<ProductManagerApp>.Instance.ProductTypeContainers.Single(c => c.name == "OpioidMod_ProductTypeContainer");
                Assert.Equal("Opioids", section.GetComponentsInChildren<Il2CppTMPro.TextMeshProUGUI>(true).Single().text);
                // Entries are checked by child object name in order, None first, then Morphine;
                // the none display is hidden because a product is listed.
                Assert.Equal(["None", "Morphine"], Enumerable.Range(0, section.Enteries.childCount).Select(i => section.Enteries.GetChild(i).name));
                Assert.False(section._noneDisplay.gameObject.activeSelf);
            }

            Shown();
            // Again after a reload, where the app lists the save's discovered products.
            SaveAndLoad();
            Shown();
        });

        // This part runs in the shared save, outside InNewSave, against Doc's existing
        // conversation.
        var doc = Npc("opioidmod_doc");
        var conversation = doc.MSGConversation;
        var label = conversation.entry.Find("Name").GetComponent<Text>();
        // Shortening every visible name to "Doc" and then opening the chat must put the full name
        // back on the contact, the list label and the page header, while the preview text is left
        // alone.
        conversation.contactName = label.text = "Doc";
        conversation.entryPreviewText.text = "Doc: hi";
        var messages = PlayerSingleton<MessagesApp>.Instance;
        messages.SetCurrentConversation(conversation);
        Assert.Equal(("Doc Halloway", "Doc Halloway", "Doc Halloway", "Doc: hi"),
            (conversation.contactName, label.text, messages.dialoguePageNameText.text, conversation.entryPreviewText.text));
        // A rename made without opening the chat is also undone, within 31 frames.
        conversation.contactName = "Doc";
        Loader.RunFrames(31);
        Assert.Equal("Doc Halloway", conversation.contactName);

        // Asking for a default conversation again is refused with a log line, and the same
        // conversation object stays assigned, so Doc keeps one contact.
        Assert.Contains("Doc Halloway already has a phone contact", ModFixture.Capture(doc.CreateAndAssignDefaultMessageConversation));
        Assert.Same(conversation, doc.MSGConversation);
    }

    [Fact]
    public void DocsStoreIsWiredDressedAndItsOrderListScrolls()
    {
        const string store = "s1api_supplier_opioidmod_doc_shop";
        InNewSave(() =>
        {
            string log = RankUpToHustler();
            // The wiring log counts the same 14 deliverable listings as the unlock test.
            Assert.Contains("Deliveries app: Doc Halloway's entry wired up (14 items to order).", log);
            Assert.DoesNotContain("isn't connected to its shop", log);
            var app = PlayerSingleton<DeliveryApp>.Instance;
            var element = app._shopElements.Single(e => e.Shop.MatchingShopInterfaceName == store);
            element.Button.onClick.Invoke();
            Assert.Same(element.Shop, app.OpenedShop);
            // After 61 frames the entry's button carries the shop's colour and description.
            Loader.RunFrames(61);
            Assert.Equal(new Color(0.118f, 0.482f, 0.455f, 1f), element.Button.GetComponent<Image>().color);
            Assert.Equal("Pharmaceutical supplies", element.Button.transform.Find("Description").GetComponent<Text>().text);

            var phone = Resources.FindObjectsOfTypeAll<PhoneShopInterface>().Single();
            var layout = phone.ItemContainer.GetComponent<VerticalLayoutGroup>();
            phone.Open("Doc Halloway", "Pharmaceutical supplies", element.Shop.MatchingShop.Listings);
            // The list opens at the top, with a scroll hint in the subtitle.
            Assert.Equal((0, "Pharmaceutical supplies  (scroll for more)"), (layout.padding.top, phone.SubtitleLabel.text));
            try
            {
                // A held scroll of -1 moves the list 74 units on the first frame; after 13 frames
                // it rests at -732, short of 13 × 74 = 962, so the scroll stops at the list's end
                // and the hint is dropped.
                GameInput.MouseScrollDelta = -1f;
                Loader.RunFrames(1);
                Assert.Equal(-74, layout.padding.top);
                Loader.RunFrames(12);
                Assert.Equal((-732, "Pharmaceutical supplies"), (layout.padding.top, phone.SubtitleLabel.text));
            }
            finally
            {
                // Clears the scroll so later frames and tests don't keep scrolling.
                GameInput.MouseScrollDelta = 0f;
            }

            // Opening the shop again starts the list back at the top.
            phone.Open("Doc Halloway", "Pharmaceutical supplies", element.Shop.MatchingShop.Listings);
            Assert.Equal(0, layout.padding.top);
            phone.Close();
        });
    }

    [Fact]
    public void FilterSearchShowsOwnIconsUnknownFilterItemsAreDroppedAndTooltipsNameOpioids()
    {
        // Runs in the shared save; a filter search for Morphine must show the item's own icon.
        var panel = Resources.FindObjectsOfTypeAll<FilterConfigPanel>().Single();
        panel.UpdateSearch("Morphine");
        var entry = panel.searchCategories.Single().Items.Single();
        Assert.Same(entry.ItemDefinition.Icon, entry.Entry.Find("Icon").GetComponent<Image>().sprite);

        // A whitelist naming an item id this game doesn't know is cleared to no filter at all when
        // a button takes the slot, and the log names the id.
        var slot = new ItemSlot();
        slot.PlayerFilter.Type = SlotFilter.EType.Whitelist;
        slot.PlayerFilter.ItemIDs.Add("othermod_widget");
        var button = new GameObject("Filter").AddComponent<ItemSlotFilterButton>();
        string log = ModFixture.Capture(() => button.AssignSlot(slot));
        Assert.Contains("Slot filters: \"othermod_widget\" isn't an item in this game", log);
        Assert.Equal((SlotFilter.EType.None, 0, false), (slot.PlayerFilter.Type, slot.PlayerFilter.ItemIDs.Count, button.ShowsFilter));

        // The product tooltip names the drug type Opioid and lists effects without a line reading
        // "Property".
        var tooltip = new GameObject("Tooltip").AddComponent<ProductItemInfoContent>();
        tooltip.Initialize(Registry.GetItem("opioidmod:morphine"));
        Assert.Equal("Opioid", tooltip.DrugTypeName);
        Assert.NotEmpty(tooltip.EffectLines);
        Assert.DoesNotContain("Property", tooltip.EffectLines);
    }

    [Fact]
    public void OkoroTurnsAwayStrangersShortCashAndSupplyBeforeHiringAndLockedRegionsFollowTheSetting()
    {
        InNewSave(() =>
        {
            // Before any introduction the doctor treats the player as a stranger, even with cash
            // and Percocet in hand.
            NetworkSingleton<MoneyManager>.Instance.cashBalance = 100f;
            Give("opioidmod:percocet", 5);
            Assert.Equal("Can I help you? I don't think we've met.", Talk());
            Click(0);
            Assert.Equal("I don't deal with people I don't know. Who sent you?", Texts("opioidmod_doctor").Last());

            Introduce();
            NetworkSingleton<MoneyManager>.Instance.cashBalance = 100f;
            Talk();
            // Choice 1 is the handover, which is refused before hiring; choice 0, hiring, is
            // refused short of $5000; cash and pills stay as they were.
            Click(1);
            Assert.Equal("Hire me first: $5000 up front.", Texts("opioidmod_doctor").Last());
            Talk();
            Click(0);
            Assert.Equal("It's $5000 up front. Come back when you have it.", Texts("opioidmod_doctor").Last());
            Assert.Equal((100f, 5), (NetworkSingleton<MoneyManager>.Instance.cashBalance, OnHotbar("opioidmod:percocet")));

            NetworkSingleton<MoneyManager>.Instance.cashBalance = 5000f;
            Talk();
            Click(0);
            // A new customer in Westville; at default settings the round doesn't take them on, and
            // with DoctorLockedRegions on it does.
            var npc = GameNPC.Create<GameNPC>("wes_vale", "Wes", "Vale", new Vector3(30f, 0f, 30f));
            npc.Region = EMapRegion.Westville;
            Il2CppScheduleOne.Economy.Customer.Attach(npc, ScriptableObject.CreateInstance<Il2CppScheduleOne.Economy.CustomerData>(), false);
            try
            {
                mod.Edit("DoctorDosesPerDay", "24.0");
                Assert.DoesNotContain("Wes Vale", Play(61f));
                mod.Edit("DoctorLockedRegions", "true");
                Assert.Contains("Dr. Okoro took on Wes Vale as patients.", Play(61f));
            }
            finally
            {
                // Defaults also resets the dose rate raised for these rounds.
                mod.Defaults();
            }
        });
    }

    [Fact]
    public void PracticeRulesBuySplitChooseTimeAndSpeak()
    {
        // Affordable cases: a zero third argument lets all 5 through, 25 against a zero second
        // argument gives none, 30 and 10 give 3 of the 7, and asking for 0 gives 0.
        Assert.Equal((5, 0, 3, 0), (PracticeRules.Affordable(5, 0f, 0f), PracticeRules.Affordable(5, 0f, 25f), PracticeRules.Affordable(7, 30f, 10f), PracticeRules.Affordable(0, 99f, 0f)));
        // Split takes the last argument's worth from the first three stocks in order: 7 is 5 + 2 +
        // 0, and 6 is 1 + 3 + 2.
        Assert.Equal((5, 2, 0), PracticeRules.Split(5, 4, 9, 7));
        Assert.Equal((1, 3, 2), PracticeRules.Split(1, 3, 9, 6));
        // The interval is 1440 divided by the doses a day, with 0.1 raised to 0.25 (5760), 48
        // capped at the 60 of 24 a day, and NaN giving 720.
        Assert.Equal((1440f / 0.25f, 60f, 720f), (PracticeRules.RoundInterval(0.1f), PracticeRules.RoundInterval(48f), PracticeRules.RoundInterval(float.NaN)));

        // A NaN counter doesn't stall rounds: a negative step is not due, 6 stays under the 10 s
        // interval, 25 is due, and the counter is left at 0 rather than keeping the excess.
        var s = new PracticeState { RoundSeconds = float.NaN };
        Assert.False(PracticeRules.RoundDue(s, -1f, 10f));
        Assert.False(PracticeRules.RoundDue(s, 6f, 10f));
        Assert.True(PracticeRules.RoundDue(s, 25f, 10f));
        Assert.Equal(0f, s.RoundSeconds);

        // With stocks 1, 3, 3, Choose gives Percocet at 0, Oxycodone at 1 and None at 2; dropping
        // Oxy to 2 or Percocet to 0 moves those picks to morphine, and negative stock gives None.
        s = new PracticeState { Percocet = 1, Oxycodone = 3, Morphine = 3 };
        Assert.Equal(Script.Percocet, PracticeRules.Choose(0f, s));
        Assert.Equal(Script.Oxycodone, PracticeRules.Choose(1f, s));
        Assert.Equal(Script.None, PracticeRules.Choose(2f, s));
        s.Oxycodone = 2;
        Assert.Equal(Script.Morphine, PracticeRules.Choose(1f, s));
        s.Percocet = 0;
        Assert.Equal(Script.Morphine, PracticeRules.Choose(0f, s));
        Assert.Equal(Script.None, PracticeRules.Choose(0f, new PracticeState { Percocet = -2 }));

        // With nothing handed over, a last argument of 3 gives the fee refusal and 0 the empty
        // reply; the line lists only drugs actually given, so 2, 0, 1 reads as Percs and morphine.
        Assert.Equal("You can't cover my fee. Come back with cash.", PracticeRules.HandoverLine(0, 0, 0, 0f, 3));
        Assert.StartsWith("You've got nothing for me.", PracticeRules.HandoverLine(0, 0, 0, 0f, 0));
        Assert.Equal("2 Percs, 1 morphine.", PracticeRules.HandoverLine(2, 0, 1, 0f, 0));
        // Uses the singular for one patient, and the second argument, 2, is given as days' worth
        // of stock.
        Assert.Equal("1 patient on the books, 0 sent your way so far. I've got 0 Percs, 4 Oxy and 0 morphine. That's about 2 days' worth.",
            PracticeRules.StatusLine(new PracticeState { Oxycodone = 4, Patients = ["a"] }, 2f));
    }
}
