/*
 * Puts each for-sale machine on sale at any shop whose name is Oscar's Store or contains "Oscar",
 * and gives it a row on that shop's page. Harmony runs AddListings before ShopInterface.Start
 * without initialising listings or building rows, and again after Start with both. EnsureListed
 * does the same for every shop in ShopInterface.AllShops. Listings are matched by item id and rows
 * by native object, so repeated calls add nothing twice. Every entry point goes through Run, which
 * turns an exception into a logged warning.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI.Shop;

namespace OpioidMod.Machines;

// Each machine that's for sale gets a listing of its own at Oscar's Store, and a row on the
// shop's page once the shop has started.
[HarmonyPatch(typeof(ShopInterface), nameof(ShopInterface.Start))]
internal static class OscarShop
{
    private const string ShopName = "Oscar's Store";
    /// <summary>
    /// Machine ids already announced as for sale, so each announcement is logged only once however
    /// many times listings are added.
    /// </summary>
    private static readonly HashSet<string> logged = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Makes the missing-shop warning appear only once.
    /// </summary>
    private static bool reportedMissing;

    private static void Prefix(ShopInterface __instance) => Run(() => AddListings(__instance, false));
    private static void Postfix(ShopInterface __instance) => Run(() => AddListings(__instance, true));

    // Lists the machines at every matching shop already in the game, and says once if there is none.
    public static void EnsureListed() => Run(() =>
    {
        Il2CppSystem.Collections.Generic.List<ShopInterface> shops = ShopInterface.AllShops;
        bool found = false;
        if (shops != null)
            for (int i = 0; i < shops.Count; i++)
            {
                ShopInterface shop = shops[i];
                if (shop == null || !IsOscars(shop)) continue;
                found = true;
                AddListings(shop, true);
            }
        if (found || reportedMissing) return;
        reportedMissing = true;
        Log.Warning($"Couldn't find {ShopName}, so the machines aren't for sale anywhere. " +
                    $"Shops in this game: {ShopNames(shops)}.");
    });

    private static bool IsOscars(ShopInterface shop)
    {
        // Matching ignores case and accepts any name containing "Oscar", so "OSCAR'S STORE" and
        // "Oscar's Warehouse" both match.
        string name = shop.ShopName ?? string.Empty;
        return string.Equals(name, ShopName, StringComparison.OrdinalIgnoreCase)
               || name.IndexOf("Oscar", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static void AddListings(ShopInterface shop, bool started)
    {
        if (shop == null || shop.Listings == null || !IsOscars(shop)) return;

        // The chemistry station's listing, or else the first listing with an item, lends its
        // delivery flag and restock rate. Without one, delivery defaults to true and the restock
        // rate keeps its default.
        ShopListing template = FindListing(shop, "chemistrystation") ?? FirstListing(shop);
        foreach (MachineType type in Machines.All)
        {
            if (!type.ForSale) continue;
            // A machine whose id isn't registered as a storable item is skipped without a message.
            StorableItemDefinition item = Il2CppScheduleOne.Registry.GetItem(type.Id)?.TryCast<StorableItemDefinition>();
            if (item == null) continue;

            // Finding the listing by item id keeps repeated calls from adding it twice. A listing
            // added in the prefix is found again here in the postfix, which then only adds its
            // row.
            ShopListing listing = FindListing(shop, type.Id);
            if (listing == null)
            {
                listing = new ShopListing
                {
                    name = type.Name,
                    Item = item,
                    OverridePrice = false,
                    LimitedStock = false,
                    CanBeDelivered = template?.CanBeDelivered ?? true,
                    UseIconTint = false
                };
                if (template != null) listing.RestockRate = template.RestockRate;
                shop.Listings.Add(listing);
                // Before Start the listing is only added and not initialised.
                if (started) listing.Initialize(shop);
                if (logged.Add(type.Id)) Log.Msg($"{type.Name} is for sale at {shop.ShopName} (${item.BasePurchasePrice:0}).");
            }

            // A row can only be built when the shop has both its row prefab and its container.
            if (started && shop.ListingUIPrefab != null && shop.ListingContainer != null && !HasRow(shop, listing))
            {
                // A failure for one machine is logged and the loop goes on to the next.
                try { shop.CreateListingUI(listing); }
                catch (Exception ex) { Log.Warning($"{type.Name}: couldn't add its row to {shop.ShopName} ({shop.gameObject.name}): {ex.Message}"); }
            }
        }
    }

    private static ShopListing FindListing(ShopInterface shop, string itemId)
    {
        for (int i = 0; i < shop.Listings.Count; i++)
        {
            ShopListing listing = shop.Listings[i];
            if (listing?.Item != null && string.Equals(listing.Item.ID, itemId, StringComparison.OrdinalIgnoreCase))
                return listing;
        }
        return null;
    }

    private static ShopListing FirstListing(ShopInterface shop)
    {
        for (int i = 0; i < shop.Listings.Count; i++)
            if (shop.Listings[i]?.Item != null) return shop.Listings[i];
        return null;
    }

    private static bool HasRow(ShopInterface shop, ShopListing listing)
    {
        if (shop.listingUI == null) return false;
        for (int i = 0; i < shop.listingUI.Count; i++)
        {
            ListingUI row = shop.listingUI[i];
            // Compares the underlying native objects rather than the managed wrappers.
            if (row != null && row.Listing != null && row.Listing.Pointer == listing.Pointer) return true;
        }
        return false;
    }

    private static string ShopNames(Il2CppSystem.Collections.Generic.List<ShopInterface> shops)
    {
        if (shops == null) return "none";
        var names = new List<string>();
        for (int i = 0; i < shops.Count; i++)
            if (shops[i] != null) names.Add(shops[i].ShopName);
        return string.Join(", ", names);
    }

    /// <summary>
    /// Exceptions are caught so that a failure here never reaches the game's Start. Unlike the
    /// warnings above, this one is logged every time it happens.
    /// </summary>
    private static void Run(Action action)
    {
        try { action(); }
        catch (Exception ex) { Log.Warning("Oscar's Store listings: " + ex.Message); }
    }
}
