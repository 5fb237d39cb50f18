// Stand-in for S1API.Entities' NPC builder: what a mod NPC's ConfigurePrefab sets (identity, spawn point, voice, looks, relationship and supplier defaults).
using S1API.DeadDrops;
using S1API.Entities.Voices;
using UnityEngine;

namespace S1API.Entities
{
    /// <summary>Collects a mod NPC's settings; the library makes the game NPC from them.</summary>
    public sealed class NPCPrefabBuilder
    {
        internal string Id { get; private set; }
        internal string FirstName { get; private set; } = string.Empty;
        internal string LastName { get; private set; } = string.Empty;
        internal Vector3 SpawnPosition { get; private set; }
        internal NPCVoice Voice { get; private set; }
        internal float PitchMultiplier { get; private set; } = 1f;
        internal AvatarDefaults Appearance { get; } = new();
        internal RelationshipDefaults Relationship { get; } = new();
        internal SupplierDefaults Supplier { get; private set; }

        public NPCPrefabBuilder WithIdentity(string id, string firstName, string lastName)
        {
            Id = id;
            FirstName = firstName ?? string.Empty;
            LastName = lastName ?? string.Empty;
            return this;
        }

        public NPCPrefabBuilder WithSpawnPosition(Vector3 position)
        {
            SpawnPosition = position;
            return this;
        }

        /// <summary>The voice the NPC speaks with, its pitch scaled by <paramref name="pitchMultiplier"/>.</summary>
        public NPCPrefabBuilder WithVoice(NPCVoice voice, float pitchMultiplier = 1f)
        {
            Voice = voice;
            PitchMultiplier = pitchMultiplier;
            return this;
        }

        public NPCPrefabBuilder WithAppearanceDefaults(Action<AvatarDefaults> configure)
        {
            configure?.Invoke(Appearance);
            return this;
        }

        public NPCPrefabBuilder WithRelationshipDefaults(Action<RelationshipDefaults> configure)
        {
            configure?.Invoke(Relationship);
            return this;
        }

        public NPCPrefabBuilder WithSupplierDefaults(Action<SupplierDefaults> configure)
        {
            Supplier ??= new SupplierDefaults();
            configure?.Invoke(Supplier);
            return this;
        }
    }

    /// <summary>An NPC's looks: body, skin, eyes, hair and the layers drawn over them.</summary>
    public sealed class AvatarDefaults
    {
        /// <summary>0 is a male body, 1 a female one.</summary>
        public float Gender { get; set; }
        public float Height { get; set; } = 1f;
        public float Weight { get; set; } = 0.5f;
        public Color32 SkinColor { get; set; } = new(200, 160, 130, 255);
        public Color32 LeftEyeLidColor { get; set; } = new(200, 160, 130, 255);
        public Color32 RightEyeLidColor { get; set; } = new(200, 160, 130, 255);
        /// <summary>Upper and lower lid resting positions of the left eye, 0 to 1.</summary>
        public (float, float) LeftEye { get; set; } = (0.5f, 0.5f);
        /// <summary>Upper and lower lid resting positions of the right eye, 0 to 1.</summary>
        public (float, float) RightEye { get; set; } = (0.5f, 0.5f);
        public string HairPath { get; set; }
        public Color HairColor { get; set; } = new(0.2f, 0.15f, 0.1f);

        internal List<(string Path, Color Tint)> FaceLayers { get; } = new();
        internal List<(string Path, Color Tint)> BodyLayers { get; } = new();
        internal List<(string Path, Color Tint)> AccessoryLayers { get; } = new();

        public AvatarDefaults WithFaceLayer(string path, Color color)
        {
            FaceLayers.Add((path, color));
            return this;
        }

        public AvatarDefaults WithBodyLayer(string path, Color color)
        {
            BodyLayers.Add((path, color));
            return this;
        }

        public AvatarDefaults WithAccessoryLayer(string path, Color color)
        {
            AccessoryLayers.Add((path, color));
            return this;
        }
    }

    /// <summary>Where an NPC's relationship starts on a new save.</summary>
    public sealed class RelationshipDefaults
    {
        internal float Delta { get; private set; } = 2f;
        internal bool Unlocked { get; private set; }
        internal NPCRelationship.UnlockType UnlockType { get; private set; } = NPCRelationship.UnlockType.DirectApproach;

        /// <summary>How well they get on at first, 0 to 5.</summary>
        public RelationshipDefaults WithDelta(float delta)
        {
            Delta = Mathf.Clamp(delta, 0f, 5f);
            return this;
        }

        public RelationshipDefaults SetUnlocked(bool unlocked)
        {
            Unlocked = unlocked;
            return this;
        }

        public RelationshipDefaults SetUnlockType(NPCRelationship.UnlockType type)
        {
            UnlockType = type;
            return this;
        }
    }

    /// <summary>A supplier's terms: order limits, what they deliver, their stash and the texts that introduce them.</summary>
    public sealed class SupplierDefaults
    {
        internal float MinimumOrder { get; private set; }
        internal float MaximumOrder { get; private set; } = float.MaxValue;
        internal List<string> DeliveryItems { get; } = new();
        internal Type StashDeadDrop { get; private set; }
        internal string RecommendationMessage { get; private set; }
        internal string UnlockHint { get; private set; }

        /// <summary>The smallest and largest order, in dollars.</summary>
        public SupplierDefaults WithOrderLimits(float minimum, float maximum)
        {
            MinimumOrder = minimum;
            MaximumOrder = maximum;
            return this;
        }

        /// <summary>An item (by id) the supplier's shop offers for delivery.</summary>
        public SupplierDefaults WithDeliveryItem(string itemId)
        {
            if (!string.IsNullOrEmpty(itemId) && !DeliveryItems.Contains(itemId))
            {
                DeliveryItems.Add(itemId);
            }

            return this;
        }

        /// <summary>The dead drop the supplier leaves orders in and takes payment from.</summary>
        public SupplierDefaults WithStashDeadDrop<T>() where T : DeadDrop, new()
        {
            StashDeadDrop = typeof(T);
            return this;
        }

        /// <summary>What the recommending NPC texts; &lt;NAME&gt; and &lt;PRODUCT&gt; are filled in.</summary>
        public SupplierDefaults WithRecommendationMessage(string message)
        {
            RecommendationMessage = message;
            return this;
        }

        /// <summary>The hint shown for the supplier while locked; &lt;NAME&gt; is filled in.</summary>
        public SupplierDefaults WithUnlockHint(string hint)
        {
            UnlockHint = hint;
            return this;
        }
    }
}
