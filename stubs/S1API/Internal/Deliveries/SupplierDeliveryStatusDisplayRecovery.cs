// Stand-in for S1API's deliveries recovery: once a supplier's shop is ready in the phone's Deliveries app, the deliveries from that shop get their status cards back.
using System.Runtime.CompilerServices;
using MelonLoader;
using Il2CppScheduleOne.UI.Phone.Delivery;

namespace S1API.Internal.Deliveries
{
    /// <summary>
    /// A supplier's deliveries need the supplier's entry in the Deliveries app to be connected to its
    /// shop before their status cards can be shown. The library calls <see cref="OnShopReady"/> when a
    /// supplier's entry has been added to the app.
    /// </summary>
    internal static class SupplierDeliveryStatusDisplayRecovery
    {
        /// <summary>
        /// Shows the status cards of the deliveries from the store <paramref name="storeName"/>, when
        /// its entry in <paramref name="app"/> is connected to the shop; an unconnected entry is left
        /// as it is and logged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void OnShopReady(DeliveryApp app, string storeName)
        {
            if (app == null || string.IsNullOrEmpty(storeName))
            {
                return;
            }

            var elements = app._shopElements;
            for (var i = 0; i < elements.Count; i++)
            {
                var shop = elements[i]?.Shop;
                if (shop == null || shop.MatchingShopInterfaceName != storeName)
                {
                    continue;
                }

                if (shop.MatchingShop == null)
                {
                    MelonLogger.Warning($"[S1API] The Deliveries app's entry for {storeName} isn't connected to its shop, so its deliveries aren't shown.");
                    return;
                }

                app.UpdatePastDeliveries();
                return;
            }
        }
    }
}
