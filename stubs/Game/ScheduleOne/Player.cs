// Stand-in for the game's player (Il2CppScheduleOne.PlayerScripts, .Health, Il2CppScheduleOne.Equipping): the local player, their camera, movement, health and hotbar.
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts.Health;
using Il2CppScheduleOne.Tools;
using UnityEngine;

namespace Il2CppScheduleOne.PlayerScripts
{
    /// <summary>A player in the game; the one on this machine is Local.</summary>
    public class Player : NetworkBehaviour
    {
        public static Player Local { get; set; }
        public static Il2CppSystem.Collections.Generic.List<Player> PlayerList { get; } = new();

        public bool IsLocalPlayer => ReferenceEquals(this, Local);
        public PlayerHealth Health { get; set; }
        public Il2CppScheduleOne.AvatarFramework.Avatar Avatar { get; set; }
        public bool IsSleeping { get; set; }
        public bool IsInVehicle { get; set; }
        public bool IsArrested { get; set; }
        public bool IsUnconscious { get; set; }
        public bool IsTased { get; set; }
        public bool Disoriented { get; set; }

        /// <summary>Not the game's: the effects of the products the player has used that are still on.</summary>
        public List<Effect> ActiveEffects { get; } = new();

        private readonly List<(Il2CppScheduleOne.Product.ProductItemInstance Product, float Until)> wearing = new();

        /// <summary>Uses the product: its effects apply, and wear off (ClearEffectsFromPlayer) after its player effect duration.</summary>
        public void ConsumeProduct(Il2CppScheduleOne.Product.ProductItemInstance product)
        {
            if (product == null)
            {
                return;
            }

            product.ApplyEffectsToPlayer(this);
            wearing.Add((product, Time.time + ((product.Definition as Il2CppScheduleOne.Product.ProductDefinition)?.PlayerEffectDuration ?? 180)));
        }

        private void Update()
        {
            for (int i = wearing.Count - 1; i >= 0; i--)
            {
                if (Time.time >= wearing[i].Until)
                {
                    var product = wearing[i].Product;
                    wearing.RemoveAt(i);
                    product.ClearEffectsFromPlayer(this);
                }
            }
        }

        /// <summary>Not the game's (it spawns players over the network): sets up the local player at a place: body, health, movement, camera and inventory.</summary>
        public static Player CreateLocal(Vector3 position)
        {
            var go = new GameObject("Player (local)");
            go.transform.position = position;
            go.AddComponent<NetworkObject>();
            var player = go.AddComponent<Player>();
            player.Avatar = Il2CppScheduleOne.AvatarFramework.Avatar.Build(go.transform);
            player.Health = go.AddComponent<PlayerHealth>();
            player.Health.Player = player;
            go.AddComponent<PlayerMovement>();
            var eyes = new GameObject("Camera");
            eyes.tag = "MainCamera";
            eyes.transform.SetParent(go.transform, false);
            eyes.transform.localPosition = new Vector3(0f, 1.7f, 0f);
            var camera = eyes.AddComponent<PlayerCamera>();
            camera.Camera = eyes.AddComponent<Camera>();
            camera.HeartbeatSoundController = eyes.AddComponent<HeartbeatSoundController>();
            eyes.AddComponent<AudioListener>();
            go.AddComponent<PlayerInventory>().Build();
            Local = player;
            PlayerList.Add(player);
            return player;
        }
    }

    /// <summary>One of the hotbar's slots.</summary>
    public class HotbarSlot : ItemSlot
    {
        public bool IsEquipped { get; internal set; }
    }

    public class PlayerInventory : PlayerSingleton<PlayerInventory>
    {
        public const int INVENTORY_SLOT_COUNT = 8;

        private Il2CppSystem.Collections.Generic.List<HotbarSlot> _hotbarSlots;

        private IntPtr _hotbarSlotsOwner;


        public Il2CppSystem.Collections.Generic.List<HotbarSlot> hotbarSlots => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _hotbarSlots, ref _hotbarSlotsOwner);
        public HotbarSlot equippedSlot { get; private set; }
        public bool isAnythingEquipped => equippedSlot?.ItemInstance != null;

        internal void Build()
        {
            // each slot is shown on the HUD
            var hud = Singleton<Il2CppScheduleOne.UI.HUD>.Instance.transform;
            for (int i = 0; i < INVENTORY_SLOT_COUNT; i++)
            {
                var slot = new HotbarSlot { SlotOwner = this };
                hotbarSlots.Add(slot);
                var ui = new GameObject("HotbarSlot" + i).AddComponent<Il2CppScheduleOne.UI.ItemSlotUI>();
                ui.transform.SetParent(hud, false);
                ui.AssignSlot(slot);
            }
        }

        /// <summary>Puts the stack into the slots: onto a stack of the same item first, then into an empty slot.</summary>
        public void AddItemToInventory(ItemInstance item)
        {
            var same = hotbarSlots.FirstOrDefault(s => s.ItemInstance != null && s.ItemInstance.CanStackWith(item));
            if (same != null)
            {
                same.ChangeQuantity(item.Quantity);
                return;
            }

            hotbarSlots.FirstOrDefault(s => s.ItemInstance == null)?.SetStoredItem(item);
        }

        /// <summary>Holds the slot's item in the hand (or nothing when the index is out of range).</summary>
        public void Equip(int index)
        {
            foreach (var slot in hotbarSlots)
            {
                slot.IsEquipped = false;
            }

            equippedSlot = index >= 0 && index < hotbarSlots.Count ? hotbarSlots[index] : null;
            if (equippedSlot != null)
            {
                equippedSlot.IsEquipped = true;
            }
        }
    }

    /// <summary>The player's sound of their own heartbeat.</summary>
    public class HeartbeatSoundController : MonoBehaviour
    {
        public FloatSmoother VolumeController { get; set; } = new() { DefaultValue = 1f };
    }

    /// <summary>The first-person camera and what overrides it (screens, shakes, field of view).</summary>
    public class PlayerCamera : PlayerSingleton<PlayerCamera>
    {
        public static float CameraShakeMultiplier { get; set; } = 1f;

        private readonly List<string> activeUIElements = new();
        private float fovBefore;

        public Camera Camera { get; set; }
        public HeartbeatSoundController HeartbeatSoundController { get; set; }
        public bool SmoothLook { get; set; }
        public float SmoothLookSpeed { get; set; } = 10f;
        public float HorizontalCameraBob { get; set; } = 1f;
        public float VerticalCameraBob { get; set; } = 1f;
        public bool transformOverriden { get; private set; }
        public bool fovOverriden { get; private set; }
        public bool DoFActive { get; private set; }
        public int ActiveUIElementCount => activeUIElements.Count;

        /// <summary>Not the game's: the shakes and jolts started, newest last.</summary>
        public List<(float Intensity, float Duration)> Shakes { get; } = new();

        public void AddActiveUIElement(string name) => activeUIElements.Add(name);
        public void RemoveActiveUIElement(string name) => activeUIElements.Remove(name);

        public void JoltCamera() => Shakes.Add((1f, 0.2f));

        public void StartCameraShake(float intensity, float duration = -1f, bool decreaseOverTime = true)
            => Shakes.Add((intensity * CameraShakeMultiplier, duration));

        /// <summary>Turns the camera to face the point.</summary>
        public void LookAt(Vector3 point, float duration = 0.2f)
        {
            var dir = point - transform.position;
            if (dir.sqrMagnitude > 0.0001f)
            {
                transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
            }
        }

        public void OverrideFOV(float fov, float lerpTime)
        {
            if (Camera == null)
            {
                return;
            }

            if (!fovOverriden)
            {
                fovBefore = Camera.fieldOfView;
            }

            // The field of view jumps to the new value here and lerpTime is ignored, whereas the
            // game's camera eases to it over lerpTime.
            Camera.fieldOfView = fov;
            fovOverriden = true;
        }

        public void StopFOVOverride(float lerpTime)
        {
            if (fovOverriden && Camera != null)
            {
                Camera.fieldOfView = fovBefore;
            }

            fovOverriden = false;
        }

        public void SetDoFActive(bool active, float lerpTime) => DoFActive = active;

        /// <summary>Moves the camera to a fixed place (a station's view).</summary>
        public void OverrideTransform(Vector3 worldPos, Quaternion rot, float lerpTime, bool keepParented = false)
        {
            // The camera snaps to the spot here and ignores lerpTime and keepParented, whereas the
            // game's camera moves there over lerpTime.
            transform.position = worldPos;
            transform.rotation = rot;
            transformOverriden = true;
        }

        /// <summary>Puts the camera back at the player's eyes.</summary>
        public void StopTransformOverride(float lerpTime, bool reenableCameraLook = true, bool returnToOriginalRotation = true)
        {
            transform.localPosition = new Vector3(0f, 1.7f, 0f);
            transform.localRotation = Quaternion.identity;
            transformOverriden = false;
        }

        private void Awake()
        {
            HeartbeatSoundController ??= gameObject.GetComponent<HeartbeatSoundController>() ?? gameObject.AddComponent<HeartbeatSoundController>();
        }
    }

    /// <summary>How the player moves; the statics scale every player's movement.</summary>
    public class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        public static float JumpMultiplier { get; set; } = 1f;
        public static float SprintMultiplier { get; set; } = 1f;
        public static float VerticalLadderSpeedMultiplier { get; set; } = 1f;
        public static float StaminaDrainRate { get; set; } = 1f;
        public static float StaminaRestoreRate { get; set; } = 1f;

        private readonly List<string> sprintBlockers = new();

        public float MoveSpeedMultiplier { get; set; } = 1f;
        public bool IsGrounded { get; set; } = true;
        public bool IsOnLadder { get; set; }
        public bool CanMove { get; set; } = true;
        public GameObject CurrentVehicle { get; set; }
        public Vector3 ResidualVelocity { get; private set; }
        public bool SprintBlocked => sprintBlockers.Count > 0;

        public void SetResidualVelocity(Vector3 dir, float speed, float timeToZero) => ResidualVelocity = dir.normalized * speed;
        public void AddSprintBlocker(string label) => sprintBlockers.Add(label);
        public void RemoveSprintBlocker(string label) => sprintBlockers.Remove(label);
    }
}

namespace Il2CppScheduleOne.PlayerScripts.Health
{
    public class PlayerHealth : NetworkBehaviour
    {
        public const float MAX_HEALTH = 100f;

        public Player Player { get; set; }
        public float CurrentHealth { get; private set; } = MAX_HEALTH;
        public bool IsAlive { get; private set; } = true;

        public void TakeDamage(float damage, bool flinch = true, bool playBloodMist = true)
        {
            if (!IsAlive)
            {
                return;
            }

            CurrentHealth = Mathf.Max(0f, CurrentHealth - damage);
            if (CurrentHealth <= 0f)
            {
                SendDie();
            }
        }

        public void SendDie()
        {
            CurrentHealth = 0f;
            IsAlive = false;
        }

        public void Revive()
        {
            CurrentHealth = MAX_HEALTH;
            IsAlive = true;
        }
    }
}

namespace Il2CppScheduleOne.Equipping
{
    using Il2CppScheduleOne.Growing;

    /// <summary>The held model of an item.</summary>
    public class Equippable : MonoBehaviour
    {
    }

    /// <summary>A held seed vial: sows its seed in a pot.</summary>
    public class Equippable_Seed : Equippable
    {
        public SeedDefinition Seed { get; set; }
    }
}
