// Stand-in for S1API's internal bridges to the game: texting, dialogue, avatars, voices and supplier shops, done on the game NPC behind a library NPC.
using MelonLoader;
using S1API.Entities;
using S1API.Entities.Voices;
using S1API.Messaging;
using UnityEngine;
using UnityEngine.UI;
using GameNPC = Il2CppScheduleOne.NPCs.NPC;

namespace S1API.Internal
{
    /// <summary>Texts from an NPC, through the game NPC's phone conversation.</summary>
    internal static class Messages
    {
        internal static void Send(GameNPC npc, string message, Response[] responses, float responseDelay, bool network)
        {
            if (npc.MSGConversation == null)
            {
                npc.CreateAndAssignDefaultMessageConversation();
            }

            var conversation = npc.MSGConversation
                ?? throw new InvalidOperationException($"{npc.ID} has no phone conversation to text from.");
            conversation.SendMessage(
                new Il2CppScheduleOne.Messaging.Message(message, Il2CppScheduleOne.Messaging.Message.ESenderType.Other, true),
                true, network);
        }
    }

    /// <summary>A library NPC's dialogue, shown through the game NPC's dialogue handler.</summary>
    internal static class Dialogues
    {
        internal static bool InProgress(GameNPC npc)
            => npc != null && npc.DialogueHandler != null && npc.DialogueHandler.IsDialogueInProgress;

        /// <summary>Makes the NPC open the dialogue's container when the player interacts.</summary>
        internal static void UseOnInteract(GameNPC npc, NPCDialogue dialogue)
        {
            var handler = npc?.DialogueHandler
                ?? throw new InvalidOperationException($"{npc?.ID} has no dialogue handler.");
            handler.ModdedDialogue = dialogue;
        }
    }

    /// <summary>Puts a library NPC's looks on the game NPC's avatar.</summary>
    internal static class Avatars
    {
        internal static void Apply(GameNPC npc, AvatarDefaults looks)
        {
            var avatar = npc?.Avatar ?? throw new InvalidOperationException($"{npc?.ID} has no avatar to dress.");
            var settings = ScriptableObject.CreateInstance<Il2CppScheduleOne.AvatarFramework.AvatarSettings>();
            settings.Gender = looks.Gender;
            settings.Height = looks.Height;
            settings.Weight = looks.Weight;
            settings.SkinColor = ToColor(looks.SkinColor);
            settings.LeftEyeLidColor = ToColor(looks.LeftEyeLidColor);
            settings.RightEyeLidColor = ToColor(looks.RightEyeLidColor);
            settings.LeftEyeRestingState = looks.LeftEye;
            settings.RightEyeRestingState = looks.RightEye;
            settings.HairPath = looks.HairPath;
            settings.HairColor = looks.HairColor;
            foreach (var (path, tint) in looks.FaceLayers)
            {
                settings.FaceLayerSettings.Add(new Il2CppScheduleOne.AvatarFramework.AvatarSettings.LayerSetting { layerPath = path, layerTint = tint });
            }

            foreach (var (path, tint) in looks.BodyLayers)
            {
                settings.BodyLayerSettings.Add(new Il2CppScheduleOne.AvatarFramework.AvatarSettings.LayerSetting { layerPath = path, layerTint = tint });
            }

            foreach (var (path, tint) in looks.AccessoryLayers)
            {
                settings.AccessorySettings.Add(new Il2CppScheduleOne.AvatarFramework.AvatarSettings.AccessorySetting { path = path, color = tint });
            }

            avatar.LoadAvatarSettings(settings);
        }

        private static Color ToColor(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    /// <summary>Gives a game NPC one of the game's voices.</summary>
    internal static class Voices
    {
        internal static void Apply(GameNPC npc, NPCVoice voice, float pitchMultiplier)
        {
            var emitter = npc.VoiceOverEmitter;
            if (emitter == null || voice == null)
            {
                return;
            }

            emitter.DatabaseName = voice.DatabaseName;
            emitter.PitchMultiplier = pitchMultiplier;
        }
    }

    /// <summary>A supplier's shop, and its entry in the phone's Deliveries app.</summary>
    internal static class Suppliers
    {
        internal const string EntryPrefix = "S1API_";
        internal const string ShopPrefix = "s1api_supplier_";

        /// <summary>The name of a supplier's shop, as the game's shop list and deliveries know it.</summary>
        internal static string ShopName(NPC npc) => ShopPrefix + npc.ID + "_shop";

        /// <summary>Gives the game supplier its terms and a shop listing its delivery items.</summary>
        internal static void Setup(NPC npc)
        {
            var supplier = npc.Supplier.Native ?? throw new InvalidOperationException($"{npc.ID} isn't a game supplier.");
            var terms = npc.Supplier.Defaults;
            supplier.MinOrderLimit = terms.MinimumOrder;
            supplier.MaxOrderLimit = terms.MaximumOrder;

            var go = new GameObject(ShopName(npc));
            go.transform.SetParent(supplier.transform, false);
            var shop = go.AddComponent<Il2CppScheduleOne.UI.Shop.ShopInterface>();
            shop.ShopName = ShopName(npc);
            foreach (var id in terms.DeliveryItems)
            {
                var item = Il2CppScheduleOne.Registry.GetItem(id)?.TryCast<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>();
                if (item == null)
                {
                    MelonLogger.Warning($"[S1API] {npc.ID}'s shop: no item \"{id}\" is registered, so it isn't listed.");
                    continue;
                }

                shop.Listings.Add(new Il2CppScheduleOne.UI.Shop.ShopListing { Item = item, name = item.Name });
            }

            supplier.Shop = shop;
            if (terms.StashDeadDrop != null)
            {
                var drop = (S1API.DeadDrops.DeadDrop)Activator.CreateInstance(terms.StashDeadDrop);
                supplier.Stash = drop.Find();
            }
        }

        /// <summary>
        /// Adds the supplier's entry to the Deliveries app, once the supplier is open and the app
        /// exists, and tells the deliveries recovery that the shop is ready. The entry names the shop
        /// but isn't connected to it: the game connects an entry when it initializes it.
        /// </summary>
        internal static void ShowInDeliveries(NPC npc)
        {
            if (npc.Supplier == null || !npc.Supplier.IsUnlocked
                || !Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.UI.Phone.Delivery.DeliveryApp>.InstanceExists)
            {
                return;
            }

            var app = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.UI.Phone.Delivery.DeliveryApp>.Instance;
            var shopName = ShopName(npc);
            var elements = app._shopElements;
            for (var i = 0; i < elements.Count; i++)
            {
                if (elements[i]?.Shop != null && elements[i].Shop.MatchingShopInterfaceName == shopName)
                {
                    return;
                }
            }

            var entry = new GameObject(EntryPrefix + npc.ID + "_Entry");
            entry.AddComponent<Image>();
            var button = entry.AddComponent<Button>();
            var description = new GameObject("Description");
            description.transform.SetParent(entry.transform, false);
            description.AddComponent<Text>().text = npc.Supplier.Defaults.DeliveryItems.Count + " items";

            var shopObject = new GameObject(EntryPrefix + npc.ID + "_DeliveryShop");
            shopObject.transform.SetParent(entry.transform, false);
            var shop = shopObject.AddComponent<Il2CppScheduleOne.UI.Phone.Delivery.DeliveryShop>();
            shop.MatchingShopInterfaceName = shopName;

            elements.Add(new Il2CppScheduleOne.UI.Phone.Delivery.DeliveryApp.DeliveryShopElement { Shop = shop, Button = button });
            S1API.Internal.Deliveries.SupplierDeliveryStatusDisplayRecovery.OnShopReady(app, shopName);
        }
    }
}
