// Stand-in for S1API's internal bridges to the game: texting, dialogue, avatars, voices and supplier shops, done on the game NPC behind a library NPC.
using MelonLoader;
using S1API.Entities;
using S1API.Entities.Voices;
using S1API.Messaging;
using UnityEngine;
using UnityEngine.UI;
using GameNPC = Il2CppScheduleOne.NPCs.NPC;
using DeliveryApp = Il2CppScheduleOne.UI.Phone.Delivery.DeliveryApp;

namespace S1API.Internal
{
    /// <summary>Texts from an NPC, through the game NPC's phone conversation.</summary>
    internal static class Messages
    {
        /// <summary>
        /// Adds the text to the NPC's conversation (made first if the NPC has none). The game's
        /// conversation here has no reply buttons and no network, so replies and sharing have no
        /// further effect.
        /// </summary>
        internal static void Send(GameNPC npc, string message, Response[] responses, float responseDelay, bool network)
        {
            if (npc.MSGConversation == null)
            {
                npc.CreateAndAssignDefaultMessageConversation();
            }

            npc.MSGConversation.SendMessage(message);
        }
    }

    /// <summary>A library NPC's dialogue, shown through the game's dialogue handler and dialogue box.</summary>
    internal static class Dialogues
    {
        internal static bool InProgress(GameNPC npc)
            => npc != null && npc.DialogueHandler != null && npc.DialogueHandler.IsDialogueInProgress;

        /// <summary>Makes the NPC open the dialogue's container when the player interacts with it.</summary>
        internal static void UseOnInteract(GameNPC npc, NPCDialogue dialogue)
        {
            if (npc == null)
            {
                throw new InvalidOperationException("The NPC has no game NPC yet.");
            }

            var talk = npc.gameObject.GetComponent<DialogueOnInteract>() ?? npc.gameObject.AddComponent<DialogueOnInteract>();
            talk.Dialogue = dialogue;
        }
    }

    /// <summary>
    /// Opens a library NPC's container when the player presses Interact within reach of the NPC: the
    /// entry node's line and its choices go to the game's dialogue box and the dialogue counts as in
    /// progress until a choice is clicked there (<see cref="Choose"/>), whose callbacks then run.
    /// </summary>
    internal sealed class DialogueOnInteract : MonoBehaviour
    {
        private const float Reach = 2.5f;

        internal NPCDialogue Dialogue { get; set; }

        /// <summary>The node on screen, or null while no dialogue is open.</summary>
        internal DialogueNode Showing { get; private set; }

        private void Update()
        {
            if (Showing != null || Dialogue?.OnInteract == null
                || !Il2CppScheduleOne.GameInput.GetButtonDown(Il2CppScheduleOne.GameInput.ButtonCode.Interact))
            {
                return;
            }

            var player = Il2CppScheduleOne.PlayerScripts.Player.Local;
            if (player == null || Vector3.Distance(player.transform.position, transform.position) > Reach)
            {
                return;
            }

            Open();
        }

        /// <summary>Shows the container's entry node.</summary>
        internal void Open()
        {
            var handler = GetComponent<Il2CppScheduleOne.Dialogue.DialogueHandler>();
            var node = Dialogue?.OnInteract?.Entry;
            if (handler == null || node == null)
            {
                return;
            }

            Showing = node;
            handler.IsDialogueInProgress = true;
            if (Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.UI.DialogueCanvas>.InstanceExists)
            {
                var canvas = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.UI.DialogueCanvas>.Instance;
                canvas.DisplayDialogueNode(handler, node.Text);
                canvas.Choices.Clear();
                canvas.Choices.AddRange(node.Choices.Select(c => c.Text));
                canvas.ChoiceClicked = i => Choose(node.Choices[i].Label);
            }
        }

        /// <summary>Picks a choice of the node on screen: the dialogue ends and the choice's callbacks run.</summary>
        internal void Choose(string choiceLabel)
        {
            if (Showing == null || !Showing.Choices.Any(c => c.Label == choiceLabel))
            {
                return;
            }

            Showing = null;
            var handler = GetComponent<Il2CppScheduleOne.Dialogue.DialogueHandler>();
            if (handler != null)
            {
                handler.IsDialogueInProgress = false;
            }

            Dialogue.Choose(choiceLabel);
        }
    }

    /// <summary>
    /// Puts a library NPC's looks on the game NPC's avatar: the body is scaled by height and weight,
    /// the body's material takes the skin colour, and each hair, face, body and accessory layer
    /// becomes an object under the avatar named by its resource path, whose material carries its tint.
    /// A second Build replaces the layers of the first.
    /// </summary>
    internal static class Avatars
    {
        private const string LayersName = "S1API_Appearance";

        internal static void Apply(GameNPC npc, AvatarDefaults looks)
        {
            var avatar = npc?.Avatar ?? throw new InvalidOperationException($"{npc?.ID} has no avatar to dress.");
            var root = avatar.transform;
            var width = Mathf.Lerp(0.85f, 1.25f, Mathf.Clamp01(looks.Weight));
            root.localScale = new Vector3(width, looks.Height, width);

            var body = root.Find("Body");
            var renderer = body != null ? body.GetComponent<Renderer>() : null;
            if (renderer != null)
            {
                var skin = renderer.sharedMaterial != null
                    ? new Material(renderer.sharedMaterial)
                    : new Material(Shader.Find("Universal Render Pipeline/Lit"));
                skin.SetColor("_BaseColor", ToColor(looks.SkinColor));
                renderer.sharedMaterial = skin;
            }

            var old = root.Find(LayersName);
            if (old != null)
            {
                UnityEngine.Object.Destroy(old.gameObject);
            }

            var layers = new GameObject(LayersName).transform;
            layers.SetParent(root, false);
            if (!string.IsNullOrEmpty(looks.HairPath))
            {
                Layer(layers, "Hair", looks.HairPath, looks.HairColor);
            }

            foreach (var (path, tint) in looks.FaceLayers)
            {
                Layer(layers, "Face", path, tint);
            }

            foreach (var (path, tint) in looks.BodyLayers)
            {
                Layer(layers, "Body", path, tint);
            }

            foreach (var (path, tint) in looks.AccessoryLayers)
            {
                Layer(layers, "Accessory", path, tint);
            }
        }

        private static void Layer(Transform parent, string kind, string path, Color tint)
        {
            var layer = new GameObject(path);
            layer.transform.SetParent(parent, false);
            var material = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            material.name = kind + ": " + path;
            material.SetColor("_BaseColor", tint);
            layer.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        private static Color ToColor(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    /// <summary>Gives a game NPC's voice its pitch: the voice emitter plays through an audio source at that pitch.</summary>
    internal static class Voices
    {
        internal static void Apply(GameNPC npc, NPCVoice voice, float pitchMultiplier)
        {
            var emitter = npc.VoiceOverEmitter;
            if (emitter == null || voice == null)
            {
                return;
            }

            var source = emitter.gameObject.GetComponent<AudioSource>() ?? emitter.gameObject.AddComponent<AudioSource>();
            source.pitch = pitchMultiplier;
        }
    }

    /// <summary>A supplier's shop, and its entry in the phone's Deliveries app.</summary>
    internal static class Suppliers
    {
        internal const string EntryPrefix = "S1API_";
        internal const string ShopPrefix = "s1api_supplier_";

        /// <summary>The name of a supplier's shop, as the game's shop list and deliveries know it.</summary>
        internal static string ShopName(NPC npc) => ShopPrefix + npc.ID + "_shop";

        /// <summary>Gives the game supplier a shop (in the game's list of shops) listing its delivery items.</summary>
        internal static void Setup(NPC npc)
        {
            var supplier = npc.Supplier.Native ?? throw new InvalidOperationException($"{npc.ID} isn't a game supplier.");
            var shop = Il2CppScheduleOne.UI.Shop.ShopInterface.Build(ShopName(npc));
            shop.transform.SetParent(supplier.transform, false);
            if (shop.StoreNameLabel != null)
            {
                shop.StoreNameLabel.text = supplier.FullName;
            }

            foreach (var id in npc.Supplier.Defaults.DeliveryItems)
            {
                var item = Il2CppScheduleOne.Registry.GetItem(id)?.TryCast<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>();
                if (item == null)
                {
                    MelonLogger.Warning($"[S1API] {npc.ID}'s shop: no item \"{id}\" is registered, so it isn't listed.");
                    continue;
                }

                shop.Listings.Add(new Il2CppScheduleOne.UI.Shop.ShopListing { name = item.Name, Item = item, CanBeDelivered = true });
            }

            supplier.Shop = shop;
            supplier.MinOrderLimit = npc.Supplier.Defaults.MinimumOrder;
            supplier.MaxOrderLimit = npc.Supplier.Defaults.MaximumOrder;
            if (npc.Supplier.Defaults.StashDeadDrop != null)
            {
                supplier.StashDeadDrop = S1API.DeadDrops.DeadDrop.Find(npc.Supplier.Defaults.StashDeadDrop);
            }
        }

        /// <summary>
        /// The first of the player's customers texts the supplier's recommendation message, with
        /// &lt;NAME&gt; as the supplier's name and &lt;PRODUCT&gt; as the first item the supplier
        /// delivers. Nothing is sent without a message or a customer to send it.
        /// </summary>
        internal static void Recommend(NPC npc)
        {
            var message = npc.Supplier?.Defaults.RecommendationMessage;
            var customers = Il2CppScheduleOne.Economy.Customer.UnlockedCustomers;
            var recommender = customers != null && customers.Count > 0 ? customers[0]?.NPC : null;
            if (string.IsNullOrEmpty(message) || recommender == null)
            {
                return;
            }

            var first = npc.Supplier.Defaults.DeliveryItems.Select(id => Il2CppScheduleOne.Registry.GetItem(id)).FirstOrDefault(i => i != null);
            var text = message.Replace("<NAME>", npc.Native.FullName).Replace("<PRODUCT>", first != null ? first.Name : "supplies");
            Messages.Send(recommender, text, null, 0f, true);
        }

        /// <summary>
        /// Adds an open supplier's entry to the Deliveries app, once the app exists, and tells the
        /// deliveries recovery that the shop is ready. The entry names the shop but isn't connected to
        /// it: the game connects an entry when the entry is initialized.
        /// </summary>
        internal static void ShowInDeliveries(NPC npc)
        {
            if (npc.Supplier == null || !npc.Supplier.IsUnlocked
                || !Il2CppScheduleOne.DevUtilities.PlayerSingleton<DeliveryApp>.InstanceExists)
            {
                return;
            }

            var app = Il2CppScheduleOne.DevUtilities.PlayerSingleton<DeliveryApp>.Instance;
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
            entry.transform.SetParent(app.transform, false);
            entry.AddComponent<Image>();
            var button = entry.AddComponent<Button>();
            var description = new GameObject("Description");
            description.transform.SetParent(entry.transform, false);
            description.AddComponent<Text>().text = npc.Supplier.Defaults.DeliveryItems.Count + " items";

            var shopObject = new GameObject(EntryPrefix + npc.ID);
            shopObject.transform.SetParent(entry.transform, false);
            var shop = shopObject.AddComponent<Il2CppScheduleOne.UI.Phone.Delivery.DeliveryShop>();
            shop.MatchingShopInterfaceName = shopName;

            elements.Add(new DeliveryApp.DeliveryShopElement { Shop = shop, Button = button });
            S1API.Internal.Deliveries.SupplierDeliveryStatusDisplayRecovery.OnShopReady(app, shopName);
        }
    }
}
