using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Product;
using MelonLoader;
using OpioidMod.Systems;
using UnityEngine;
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
        LoadManager.LoadGame(SaveManager.SaveFolderPath);
        Loader.RunFrames(5);
    });

    /// <summary>Ranks the player up to Hustler, as play does.</summary>
    private static string RankUpToHustler() => ModFixture.Capture(() =>
    {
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

            string log = RankUpToHustler();
            Assert.Contains("Doc unlocked (rank up: rank Hustler, needs Hustler).", log);
            Assert.True(doc.Relationship.IsUnlocked);
            Assert.StartsWith("Hey. Got your number from someone", Texts("opioidmod_doc").Last());
            Assert.Contains(ProductManager.DiscoveredProducts, p => p.ID == "opioidmod:morphine");
            Assert.Contains(ProductManager.DiscoveredProducts, p => p.ID == "opioidmod:heroin");
            var shop = ((Il2CppScheduleOne.Economy.Supplier)Npc("opioidmod_doc")).Shop;
            Assert.Equal(14, shop.Listings.Count(l => l.CanBeDelivered));
            Assert.Contains(shop.Listings, l => l.Item.ID == "opioidmod_narcan");
        });

        InNewSave(() =>
        {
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
            var spot = new Vector3(-49.4f, 0f, 64f);
            Assert.True(Vector3.Distance(spot, doctor.Position) < 0.01f);
            doctor.Position += new Vector3(4f, 0f, 0f);
            Loader.RunFrames(70);
            Assert.True(Vector3.Distance(spot, doctor.Position) < 0.01f);

            RankUpToHustler();
            var doc = S1API.Entities.NPC.Get<DocSupplier>();
            Assert.Contains("Dr. Okoro: Doc is Unfriendly with you (1.50/5). He introduces the doctor at Friendly", ModFixture.Capture(() => Loader.RunFrames(130)));
            Assert.False(doctor.Relationship.IsUnlocked);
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
            Assert.Contains("Dr. Okoro unlocked (save loaded: Doc is Friendly, 3.50/5, needs Friendly).", SaveAndLoad());
            Assert.True(Practice.Introduced);
        });
    }
}
