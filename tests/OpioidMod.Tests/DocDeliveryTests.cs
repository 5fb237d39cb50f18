/*
 * Drives a credit order through Doc's shop in the phone's Deliveries app and follows it to his
 * stash. The test loads a throwaway save and ranks the player up so the shop can be opened. It
 * tries two orders that must be refused, then places one that must go on Doc's tab rather than the
 * cash balance. It then runs accelerated game time, checks that the stash stays empty for a while
 * and then holds exactly the ordered goods, and reopens the run's shared save whatever happens.
 */
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI.Phone.Delivery;
using MelonLoader;
using OpioidMod.Systems;
using UnityEngine;
using Xunit;

namespace OpioidMod.Tests;

/// <summary>Ordering from Doc's shop and picking the order up from his stash.</summary>
[Collection("Mod")]
public sealed class DocDeliveryTests
{
    private readonly ModFixture mod;

    public DocDeliveryTests(ModFixture mod)
    {
        this.mod = mod;
        mod.Defaults();
    }

    /// <summary>Runs game time on by the frames given, a hundred times faster than play.</summary>
    private static void Play(int frames)
    {
        // Each frame then covers a hundred frames' worth of game time; the finally puts the scale
        // back even if a frame throws, so later tests run at normal speed.
        Time.timeScale = 100f;
        try { Loader.RunFrames(frames); }
        finally { Time.timeScale = 1f; }
    }

    [Fact]
    public void DocSellsOnCreditWithinHisLimitsAndDeliversToHisStashUnderHisName()
    {
        try
        {
            LoadManager.LoadGame(Path.Combine(mod.Folder, "Delivery-" + Guid.NewGuid().ToString("N")));
            Loader.RunFrames(5);
            NetworkSingleton<LevelManager>.Instance.AddXP(LevelManager.XPPerTier * LevelManager.TiersPerRank * 3);
            Loader.RunFrames(2);

            var app = PlayerSingleton<DeliveryApp>.Instance;
            app._shopElements.Single(e => e.Shop.MatchingShopInterfaceName == "s1api_supplier_opioidmod_doc_shop").Button.onClick.Invoke();
            var shop = app.OpenedShop;
            var narcan = shop.listingEntries.Single(e => e.Listing.Item.ID == "opioidmod_narcan");
            var seeds = shop.listingEntries.Single(e => e.Listing.Item.ID == "opioidmod_poppyseed");
            var doc = (Supplier)NPCManager.GetNPC("opioidmod_doc");
            var cash = NetworkSingleton<MoneyManager>.Instance.cashBalance;

            // A single Narcan and a thousand Narcan are both refused: OrderPressed returns false,
            // and the debt check below shows they added nothing, while the accepted mix totals
            // between 200 and 6000.
            narcan.SelectedQuantity = 1;
            Assert.False(shop.OrderPressed());
            narcan.SelectedQuantity = 1000;
            Assert.False(shop.OrderPressed());
            narcan.SelectedQuantity = 4;
            seeds.SelectedQuantity = 12;
            var total = shop.GetOrderTotal();
            Assert.InRange(total, 200f, 6000f);
            Assert.True(shop.OrderPressed());
            Assert.Equal((total, cash), (doc.Debt, NetworkSingleton<MoneyManager>.Instance.cashBalance));
            // The order's card and, once it arrives, its receipt carry Doc's name instead of his store's.
            Assert.Equal("Doc Halloway", app.GetComponentsInChildren<DeliveryStatusDisplay>().Single().ShopLabel.text);

            var stash = doc.StashDeadDrop;
            Assert.Equal("Behind Medical Practice", stash.DeadDropName);
            // Thirty fast frames is too soon for the drop-off and forty is enough, so the delivery
            // lands between the two.
            Play(30);
            Assert.All(stash.ItemSlots, s => Assert.Null(s.ItemInstance));
            Play(10);
            // Sums over every slot, since one item can fill several stash slots.
            int InStash(string id) => stash.ItemSlots.Where(s => s.ItemInstance?.ID == id).Sum(s => s.Quantity);
            Assert.Equal((4, 12), (InStash("opioidmod_narcan"), InStash("opioidmod_poppyseed")));
            Assert.Equal("Doc Halloway", app.PastDeliveryDisplays.Single()._shopLabel.text);
            // The debt is mirrored as whole cents plus one: a total of 700.00 reads back as 70001.
            Assert.Equal(Mathf.RoundToInt(total * 100f) + 1, OverdoseNet.Read("opioidmod_doc_debt"));
        }
        finally
        {
            LoadManager.LoadGame(mod.Save);
            Loader.RunFrames(5);
        }
    }
}
