using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Shop;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace OpioidMod.Ui;

// S1API leaves custom suppliers' entries in the Deliveries app unconnected on this game version, so
// Doc's entry is wired here: clicking it opens his shop and orders can be placed.
internal static partial class DocDeliveries
{
    // S1API's supplier entries and stores carry these prefixes.
    private const string S1ApiPrefix = "S1API_";
    private const string S1ApiShopPrefix = "s1api_supplier_";
    private const string DocLine = "Pharmaceutical supplies";

    private static readonly Color DocColor = new(0.118f, 0.482f, 0.455f, 1f);

    // Shops already wired, so late-arriving app objects are not given a second connection.
    private static readonly HashSet<int> wired = new();

    private static float checkIn;
    private static bool warned;

    // S1API's refresh, looked up by name and run again once Check has wired the app.
    private static MethodInfo? onShopReady;
    private static bool lookedUpOnShopReady;

    // Looked up the same way as in DocContact.
    private static NPC? doc;
    private static bool dressLogged;
    private static bool partsWarned;
    private static bool hookWarned;
    private static bool cardLogged;
    private static bool cardWarned;

    public static void Tick()
    {
        checkIn -= Time.unscaledDeltaTime;
        if (checkIn > 0f)
        {
            return;
        }

        // Rechecking every second is cheap, because shops that are already wired are skipped.
        checkIn = 1f;

        try
        {
            Check();
        }
        catch (Exception e)
        {
            if (!warned)
            {
                warned = true;
                Log.Warning("Deliveries app: couldn't check the supplier entries: " + e.Message);
            }
        }
    }

    private static void Check(DeliveryApp? given = null, bool replay = true)
    {
        // The app object may not exist yet.
        if (given == null && !PlayerSingleton<DeliveryApp>.InstanceExists)
        {
            return;
        }

        // An app handed in by the S1API hook is used as it is; otherwise the singleton is read,
        // and only after InstanceExists said it is there.
        var app = given ?? PlayerSingleton<DeliveryApp>.Instance;
        var shops = app?._shopElements;
        if (app == null || shops == null)
        {
            return;
        }

        for (var i = 0; i < shops.Count; i++)
        {
            var element = shops[i];
            var shop = element?.Shop;
            if (shop == null || element.Button == null)
            {
                continue;
            }

            // Entries the game already matched to a shop open and take orders and are only dressed.
            if (shop.MatchingShop != null)
            {
                Dress(element, shop);
                continue;
            }

            // Only S1API's entries are wired here.
            if (!shop.gameObject.name.StartsWith(S1ApiPrefix, StringComparison.Ordinal))
            {
                continue;
            }

            var window = FindShop(shop.MatchingShopInterfaceName);
            // FindShop runs before Add, so a shop whose window isn't registered yet is not marked
            // and is retried on a later tick. Add returns false for a shop seen before, so each
            // shop is wired at most once across ticks and the hook.
            if (window == null || !wired.Add(shop.GetInstanceID()))
            {
                continue;
            }

            Wire(app, element, window, replay);
        }
    }

    // Wires Doc's entry right before S1API's own refresh runs, so that refresh finds it connected.
    internal static void HookS1Api(Harmony harmony)
    {
        try
        {
            // This is looked up by name and by its exact (DeliveryApp, string) signature; any
            // change leaves target null.
            var target = typeof(S1API.Entities.NPC).Assembly
                .GetType("S1API.Internal.Deliveries.SupplierDeliveryStatusDisplayRecovery")
                ?.GetMethod("OnShopReady", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null,
                    new[] { typeof(DeliveryApp), typeof(string) }, null);
            if (target == null)
            {
                Log.Warning("Deliveries app: S1API changed (no OnShopReady), so Doc's entry is wired a moment later and the app may log errors as a save loads.");
                return;
            }

            harmony.Patch(target,
                prefix: new HarmonyMethod(typeof(DocDeliveries).GetMethod(nameof(BeforeShopReady), BindingFlags.Static | BindingFlags.NonPublic)));
        }
        catch (Exception e)
        {
            Log.Warning("Deliveries app: couldn't hook S1API's delivery setup, so Doc's entry is wired a moment later: " + e.Message);
        }
    }

    /// <summary>
    /// __0 binds the first argument by position, so this prefix doesn't depend on S1API's parameter
    /// name.
    /// </summary>
    private static void BeforeShopReady(DeliveryApp __0)
    {
        try
        {
            // replay is false because the patched OnShopReady runs right after this prefix;
            // replaying here would do the refresh twice.
            Check(__0, false);
        }
        catch (Exception e)
        {
            if (!hookWarned)
            {
                hookWarned = true;
                Log.Warning("Deliveries app: couldn't wire Doc's entry before S1API's refresh: " + e.Message);
            }
        }
    }

    private static ShopInterface? FindShop(string? name)
    {
        var shops = ShopInterface.AllShops;
        if (string.IsNullOrEmpty(name) || shops == null)
        {
            return null;
        }

        for (var i = 0; i < shops.Count; i++)
        {
            var shop = shops[i];
            // This is an exact, case-sensitive match, and the first matching shop wins.
            if (shop != null && shop.ShopName == name)
            {
                return shop;
            }
        }

        return null;
    }

    private static void Wire(DeliveryApp app, DeliveryApp.DeliveryShopElement element, ShopInterface target, bool replay)
    {
        var shop = element.Shop!;

        // The visible store label is preferred for the log lines, with the internal ShopName used
        // when there is no label.
        var storeName = target.StoreNameLabel != null ? target.StoreNameLabel.text : target.ShopName;

        // Clicking the entry opens the shop in the app, and selecting it again closes it.
        UnityAction open = new System.Action(() => app.OpenShop(shop));
        element.Button.onClick.AddListener(open);
        // CloseShop is combined with any existing OnSelect handler, so handlers that are already
        // attached keep running.
        Il2CppSystem.Action<DeliveryShop> close = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<DeliveryShop>>(new System.Action<DeliveryShop>(app.CloseShop));
        shop.OnSelect = shop.OnSelect == null
            ? close
            : Il2CppSystem.Delegate.Combine(shop.OnSelect, close).Cast<Il2CppSystem.Action<DeliveryShop>>()!;

        // Initialize runs after the click and select handlers are attached and before Panels is
        // read.
        shop.Initialize();

        // The shop's panels are registered with the app's delivery screen.
        var panels = shop.Panels;
        if (app._deliveryScreen != null && panels != null)
        {
            for (var i = 0; i < panels.Count; i++)
            {
                if (panels[i] != null)
                {
                    app._deliveryScreen.AddPanel(panels[i]);
                }
            }
        }

        // Without a match, the saved deliveries are not replayed.
        if (shop.MatchingShop == null)
        {
            Log.Warning($"Deliveries app: wired up {storeName}'s entry, but the game didn't match it to the shop \"{target.ShopName}\", so it may still not take orders.");
            return;
        }

        var items = shop.listingEntries?.Count ?? 0;
        Log.Msg($"Deliveries app: {storeName}'s entry wired up ({items} items to order). S1API leaves custom suppliers' entries unconnected on this game version.");

        if (replay)
        {
            ReplaySavedDeliveries(app, shop);
        }
    }

    /// <summary>
    /// A positive result counts as found and zero as missing; a negative result counts as neither.
    /// </summary>
    private static void Count(int result, ref int found, ref int missing)
    {
        if (result > 0)
        {
            found++;
        }
        else if (result == 0)
        {
            missing++;
        }
    }

    /// <summary>
    /// Returns 1 when the image exists, whether it was recoloured or already right, and 0 when it
    /// is missing.
    /// </summary>
    private static int SetColor(Image? image)
    {
        if (image == null)
        {
            return 0;
        }

        // The colour is only assigned when it differs, so repeated calls don't dirty the graphic.
        if (image.color != DocColor)
        {
            image.color = DocColor;
        }

        return 1;
    }

    private static int SetText(Transform? part, string text)
    {
        var label = part != null ? part.GetComponent<Text>() : null;
        if (label == null)
        {
            return 0;
        }

        if (label.text != text)
        {
            label.text = text;
        }

        return 1;
    }

    public static bool IsDocStore(string? storeName)
    {
        // Null, empty and non-S1API store names return false before Doc is looked up.
        if (string.IsNullOrEmpty(storeName) || !storeName!.StartsWith(S1ApiShopPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The registered shop's own name is the comparison; the fixed form of the test is kept for
        // when his shop can't be found.
        var registered = Doc()?.TryCast<Supplier>()?.Shop?.ShopName;
        // Both tests ignore case. The prefix test only applies when Doc, his Supplier cast or his
        // shop name can't be found.
        return !string.IsNullOrEmpty(registered)
            ? string.Equals(storeName, registered, StringComparison.OrdinalIgnoreCase)
            : storeName.StartsWith("s1api_supplier_opioidmod_doc_", StringComparison.OrdinalIgnoreCase);
    }

    // His order cards are headed with his name instead of the store's.
    public static void DressCard(Text? title, string? storeName)
    {
        try
        {
            if (!IsDocStore(storeName))
            {
                return;
            }

            var npc = Doc();
            // This is the same fallback name DocContact uses.
            var name = npc != null && !string.IsNullOrEmpty(npc.FullName) ? npc.FullName : "Doc Halloway";
            if (title != null && title.text != name)
            {
                title.text = name;
            }

            if (!cardLogged)
            {
                cardLogged = true;
                Log.Msg($"Deliveries app: Doc's order cards say \"{name}\" instead of \"{storeName}\".");
            }
        }
        catch (Exception e)
        {
            if (!cardWarned)
            {
                cardWarned = true;
                Log.Warning("Deliveries app: couldn't rename Doc's order cards: " + e.Message);
            }
        }
    }

    private static NPC? Doc()
    {
        if (doc != null && !doc.WasCollected)
        {
            return doc;
        }

        doc = null;
        var npcs = NPCManager.NPCRegistry;
        if (npcs == null)
        {
            return null;
        }

        for (var i = 0; i < npcs.Count; i++)
        {
            var npc = npcs[i];
            if (npc != null && npc.ID == "opioidmod_doc")
            {
                doc = npc;
                break;
            }
        }

        return doc;
    }

    // Runs S1API's refresh again now the entry is wired, or the game's own list when S1API has none.
    private static void ReplaySavedDeliveries(DeliveryApp app, DeliveryShop shop)
    {
        try
        {
            // The lookup runs only once. A null result is kept too, so every later replay falls
            // back to UpdatePastDeliveries.
            if (!lookedUpOnShopReady)
            {
                lookedUpOnShopReady = true;
                onShopReady = typeof(S1API.Entities.NPC).Assembly
                    .GetType("S1API.Internal.Deliveries.SupplierDeliveryStatusDisplayRecovery")
                    ?.GetMethod("OnShopReady", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null,
                        new[] { typeof(DeliveryApp), typeof(string) }, null);
            }

            if (onShopReady != null)
            {
                onShopReady.Invoke(null, new object?[] { app, shop.MatchingShopInterfaceName });
            }
            else
            {
                app.UpdatePastDeliveries();
            }
        }
        catch (Exception e)
        {
            // Invoke wraps the target's exception in TargetInvocationException, so the inner
            // message is the one reported.
            var reason = (e as TargetInvocationException)?.InnerException?.Message ?? e.Message;
            Log.Warning("Deliveries app: couldn't refresh the delivery list: " + reason);
        }
    }

    /// <summary>
    /// Gives Doc's entry in the app's shop list his own colour and line. Runs on every check, and
    /// only what differs is written.
    /// </summary>
    private static void Dress(DeliveryApp.DeliveryShopElement element, DeliveryShop shop)
    {
        if (!IsDocStore(shop.MatchingShopInterfaceName))
        {
            return;
        }

        // The entry is the button in the app's shop list: its background takes the colour and its
        // "Description" label the line.
        var entry = element.Button.transform;
        var found = 0;
        var missing = 0;
        Count(SetColor(entry.GetComponent<Image>()), ref found, ref missing);
        Count(SetText(entry.Find("Description"), DocLine), ref found, ref missing);

        // Each is logged once, and the parts that were found are dressed either way.
        if (missing > 0 && !partsWarned)
        {
            partsWarned = true;
            Log.Warning($"Deliveries app: {missing} part(s) of Doc's entry weren't found, so they keep the look S1API gave them.");
        }

        if (found > 0 && !dressLogged)
        {
            dressLogged = true;
            Log.Msg($"Deliveries app: Doc's entry shows his colour and \"{DocLine}\".");
        }
    }
}

// The card of a pending order.
[HarmonyPatch(typeof(DeliveryStatusDisplay), nameof(DeliveryStatusDisplay.AssignDelivery))]
internal static class Patch_DocOrderCard
{
    /// <summary>
    /// A null delivery gives a null store name, which IsDocStore rejects.
    /// </summary>
    private static void Postfix(DeliveryStatusDisplay __instance, DeliveryInstance instance)
        => DocDeliveries.DressCard(__instance.ShopLabel, instance?.StoreName);
}

// The receipt shown once the order is on its way.
[HarmonyPatch(typeof(DeliveryReceiptDisplay), nameof(DeliveryReceiptDisplay.Set))]
internal static class Patch_DocOrderReceipt
{
    private static void Postfix(DeliveryReceiptDisplay __instance, DeliveryReceipt receipt)
        => DocDeliveries.DressCard(__instance._shopLabel, receipt?.StoreName);
}
