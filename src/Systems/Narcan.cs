/*
 * Adds a Narcan item that the player can hold and click to revive someone. Register runs once and
 * builds the item by cloning an existing definition. It then gives the item a held model and a
 * shelf model, queues an icon and adds a console alias. Each Tick first advances the Narcan
 * sounds. It then reacts only to a primary click while Narcan is held, with no typing and no UI
 * open. Use tries the player's own overdose first, then anyone collapsed within reach in front of
 * the camera. One spray is used up only when a revive succeeds.
 */
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using OpioidMod.Effects;
using OpioidMod.Visuals;
using S1API.Console;

namespace OpioidMod.Systems;

/// <summary>The Narcan nasal spray: a held item that, clicked, revives the player from their own overdose or someone
/// collapsed right in front of them, using up one spray.</summary>
internal static class Narcan
{
    private const string Id = "opioidmod_narcan";

    /// <summary>
    /// done is also set when the definition already exists, so a second Register call returns
    /// straight away.
    /// </summary>
    private static bool done;
    private static bool tickWarned;

    public static void Register()
    {
        if (done || S1API.Items.ItemManager.GetDefinition(Id) != null)
        {
            done = true;
            return;
        }
        var equippable = new S1API.Items.EquippableBuilder()
            .CreateViewmodelEquippable("Equippable_Narcan")
            .WithViewmodelTransform(new UnityEngine.Vector3(0.2f, -0.2f, 0.42f), new UnityEngine.Vector3(0f, -25f, 0f), UnityEngine.Vector3.one)
            .WithInteraction(true, false)
            .Build();
        // Starts from the item "cuke" and replaces its name, description, price, stack limit and
        // equippable.
        S1API.Items.Storable.ItemCreator.CloneFrom("cuke")
            .WithBasicInfo(Id, "Narcan", "A nasal spray that reverses an opioid overdose. Hold it and click right next to someone who has collapsed.", S1API.Items.ItemCategory.Consumable)
            .WithPricing(Cfg.ItemPrice("NarcanPrice", 120f), 0.5f)
            .WithRequiredRank(default(S1API.Leveling.FullRank?))
            .WithStackLimit(10)
            .WithEquippable(equippable)
            .Build();
        // The two models are added only if the built item can be found in the game registry as a
        // storable definition.
        var def = Registry.GetItem(Id)?.TryCast<StorableItemDefinition>();
        if (def != null)
        {
            DressHeld(def);
            DressShelf(def);
        }
        Looks.QueueIcon(Id, "Narcan", Models.Narcan);
        ConsoleItemAliases.Register("narcan", Id);
        Log.Msg($"Registered Narcan ({Id}).");
        done = true;
    }

    /// <summary>Puts the spray model into the held viewmodel.</summary>
    private static void DressHeld(StorableItemDefinition def)
    {
        try
        {
            var holder = def.Equippable?.gameObject;
            if (holder == null) return;
            var model = Models.Narcan();
            model.transform.SetParent(holder.transform, false);
            // The held model's size depends on whether ItemModels is available.
            model.transform.localScale = UnityEngine.Vector3.one * (ItemModels.Available ? 1.4f : 0.45f);
            model.transform.localEulerAngles = new UnityEngine.Vector3(0f, 180f, 0f);
            var layer = UnityEngine.LayerMask.NameToLayer("Viewmodel");
            // NameToLayer gives -1 for a missing layer, and then the layer is left as it is.
            if (layer >= 0) VisualKit.SetLayer(model, layer);
        }
        catch (System.Exception e)
        {
            Log.Warning($"Narcan held model: {e.Message}");
        }
    }

    /// <summary>Gives the item its own shelf model, a copy of the cloned one with the spray's meshes.</summary>
    private static void DressShelf(StorableItemDefinition def)
    {
        try
        {
            var stored = def.StoredItem;
            if (stored == null) return;
            // A copy is changed so the cloned item's own prefab is untouched. If replacing the
            // meshes fails, the copy is destroyed and the original stored item stays.
            var copy = VisualKit.CopyPrefab(stored.gameObject, "opioidmod_narcan_StoredItem");
            if (VisualKit.ReplaceMeshes(copy, Models.Narcan, 0f))
                def.StoredItem = copy.GetComponent<Il2CppScheduleOne.Storage.StoredItem>();
            else
                UnityEngine.Object.Destroy(copy);
        }
        catch (System.Exception e)
        {
            Log.Warning($"Narcan shelf model: {e.Message}");
        }
    }

    public static void Tick()
    {
        // Sounds are advanced before any checks, so delayed voice lines still play after the spray
        // is put away.
        NarcanSounds.Tick();
        try
        {
            if (!done || !PlayerSingleton<PlayerInventory>.InstanceExists || !PlayerSingleton<PlayerCamera>.InstanceExists) return;
            var inventory = PlayerSingleton<PlayerInventory>.Instance;
            if (!inventory.isAnythingEquipped) return;
            if (inventory.equippedSlot?.ItemInstance?.ID != Id) return;
            if (GameInput.IsTyping || !GameInput.GetButtonDown(GameInput.ButtonCode.PrimaryClick)) return;
            // A non-zero count means some UI element is open, and the click belongs to it.
            if (PlayerSingleton<PlayerCamera>.Instance.ActiveUIElementCount != 0) return;
            Use();
        }
        catch (System.Exception e)
        {
            // Only the first failure is logged, so a repeated error doesn't flood the log every
            // tick.
            if (tickWarned) return;
            tickWarned = true;
            Log.Warning($"Narcan click: {e.Message}");
        }
    }

    private static void Use()
    {
        try
        {
            // Reviving yourself always takes priority over someone nearby.
            if (PlayerEffects.TryNarcanSelf())
            {
                NarcanSounds.Self();
                UseOne();
                return;
            }
            var camera = UnityEngine.Camera.main;
            if (camera == null) return;
            // The reach is 3 along the camera's view. If nobody is revived, nothing is used up.
            if (!Overdoses.TryRevive(camera.transform.position, camera.transform.forward, 3f, out NPC npc)) return;
            // A revive that reports no NPC still uses a spray but plays no sound.
            if (npc != null) NarcanSounds.Revive(npc);
            UseOne();
        }
        catch (System.Exception e)
        {
            Log.Warning($"Narcan: {e.Message}");
        }
    }

    /// <summary>Takes one spray from the held slot, or else from the first hotbar slot that has one.</summary>
    internal static void UseOne()
    {
        var inventory = PlayerSingleton<PlayerInventory>.Instance;
        ItemSlot slot = inventory?.equippedSlot;
        // When the held slot isn't Narcan or is empty, the first hotbar slot that holds any Narcan
        // is used instead.
        if (slot?.ItemInstance?.ID != Id || slot.Quantity <= 0)
        {
            slot = null;
            var hotbar = inventory?.hotbarSlots;
            for (var i = 0; hotbar != null && i < hotbar.Count; i++)
            {
                if (hotbar[i]?.ItemInstance?.ID == Id && hotbar[i].Quantity > 0)
                {
                    slot = hotbar[i];
                    break;
                }
            }
        }
        // If no slot holds Narcan, nothing is taken.
        if (slot != null && slot.Quantity > 0) slot.ChangeQuantity(-1, false);
    }
}
