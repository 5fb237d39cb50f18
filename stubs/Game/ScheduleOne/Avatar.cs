// Stand-in for the game's character looks (Il2CppScheduleOne.AvatarFramework, .Animation, .Emotions, Il2CppScheduleOne.Core.Avatar, Il2CppScheduleOne.Tools smoothers): bones, eyes, emotions and look targets, kept as data.
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.AvatarFramework.Emotions;
using Il2CppScheduleOne.Core.Avatar;
using Il2CppScheduleOne.Tools;
using UnityEngine;

namespace Il2CppScheduleOne.Core.Avatar
{
    public enum EyelidPosition
    {
        Relaxed = 0,
        Alert = 1,
        Sedated = 2,
        Closed = 3,
    }
}

namespace Il2CppScheduleOne.Tools
{
    /// <summary>A value that the highest-priority override sets, or its default when there is none.</summary>
    public class Smoother<T> : Il2CppSystem.Object
    {
        private readonly List<(T Value, int Priority, string Label)> overrides = new();

        public T DefaultValue { get; set; }

        /// <summary>The value in force: the highest-priority override's, or the default.</summary>
        public T CurrentValue => overrides.Count == 0 ? DefaultValue : overrides.OrderByDescending(o => o.Priority).First().Value;

        public void AddOverride(T value, int priority, string label)
        {
            RemoveOverride(label);
            overrides.Add((value, priority, label));
        }

        public void RemoveOverride(string label) => overrides.RemoveAll(o => o.Label == label);
    }

    public class FloatSmoother : Smoother<float>
    {
    }

    public class ColorSmoother : Smoother<Color>
    {
    }

    public class HDRColorSmoother : Smoother<Color>
    {
    }
}

namespace Il2CppScheduleOne.AvatarFramework.Animation
{
    public class AvatarAnimation : MonoBehaviour
    {
        public Animator _animator { get; set; }
    }
}

namespace Il2CppScheduleOne.AvatarFramework.Emotions
{
    /// <summary>The names of the emotions every face has.</summary>
    public static class DefaultEmotions
    {
        public const string Neutral = "Neutral";
        public const string Happy = "Happy";
        public const string Cheery = "Cheery";
        public const string Sad = "Sad";
        public const string Angry = "Angry";
        public const string Annoyed = "Annoyed";
        public const string Concerned = "Concerned";
        public const string Scared = "Scared";
        public const string Surprised = "Surprised";
        public const string Sleeping = "Sleeping";
    }

    /// <summary>Which emotion the face shows: the highest-priority override, else Neutral.</summary>
    public class AvatarEmotionManager : MonoBehaviour
    {
        private readonly List<(string Emotion, string Label, int Priority)> overrides = new();

        public string CurrentEmotion => overrides.Count == 0 ? DefaultEmotions.Neutral : overrides.OrderByDescending(o => o.Priority).First().Emotion;

        public void AddEmotionOverride(string emotionName, string overrideLabel, float duration = 0f, int priority = 0)
        {
            RemoveEmotionOverride(overrideLabel);
            overrides.Add((emotionName, overrideLabel, priority));
        }

        public void RemoveEmotionOverride(string label) => overrides.RemoveAll(o => o.Label == label);
    }
}

namespace Il2CppScheduleOne.AvatarFramework
{
    public class EyeController : MonoBehaviour
    {
        public EyelidPosition EyelidRestingPosition { get; private set; } = EyelidPosition.Relaxed;
        public float PupilDilation { get; private set; } = 0.5f;

        public void SetEyelidRestingPosition(EyelidPosition position) => EyelidRestingPosition = position;
        public void ResetEyelidRestingPosition() => EyelidRestingPosition = EyelidPosition.Relaxed;
        public void SetPupilDilation(float dilation, bool writeDefault = true) => PupilDilation = dilation;
        public void ResetPupilDilation() => PupilDilation = 0.5f;
    }

    /// <summary>Where the head looks and how fast it turns.</summary>
    public class AvatarLookController : MonoBehaviour
    {
        public float LookLerpSpeed { get; set; } = 1f;
        public float BodyRotationSpeedMultiplier { get; set; } = 1f;
        public bool _autoLookAtPlayer { get; set; } = true;
        public Vector3? LookTarget { get; private set; }
        public float IKWeight { get; private set; } = 1f;

        public void OverrideLookTarget(Vector3 targetPosition, int priority, bool rotateBody = false) => LookTarget = targetPosition;
        public void OverrideIKWeight(float weight) => IKWeight = weight;
        public void ResetIKWeight() => IKWeight = 1f;
    }

    public class AvatarEffects : MonoBehaviour
    {
        public Transform NeckBone { get; set; }
        public ColorSmoother SkinColorSmoother { get; set; } = new() { DefaultValue = new Color(0.8f, 0.65f, 0.55f) };
    }

    /// <summary>What a character holds in its hand.</summary>
    public class AvatarEquippable : MonoBehaviour
    {
    }

    /// <summary>A character's body: its bones and the parts that move its face and head.</summary>
    public class Avatar : MonoBehaviour
    {
        public AvatarAnimation Animation { get; set; }
        public EyeController Eyes { get; set; }
        public AvatarEmotionManager EmotionManager { get; set; }
        public AvatarLookController LookController { get; set; }
        public AvatarEffects Effects { get; set; }
        public AvatarEquippable CurrentEquippable { get; set; }
        public Transform HipBone { get; set; }
        public Transform LowestSpine { get; set; }
        public Transform MiddleSpine { get; set; }
        public Transform UpperSpine { get; set; }
        public Transform HeadBone { get; set; }
        public Transform LeftShoulder { get; set; }
        public Transform RightShoulder { get; set; }
        public bool Ragdolled { get; set; }
        public bool IsCulled { get; set; }

        /// <summary>The middle of the body, where the hips are.</summary>
        public Vector3 CenterPoint => HipBone != null ? HipBone.position : transform.position + Vector3.up;

        /// <summary>Puts the item in the hand, or empties the hand.</summary>
        public AvatarEquippable SetEquippable(AvatarEquippable equippable)
        {
            CurrentEquippable = equippable;
            return equippable;
        }

        /// <summary>Not the game's (its bodies come from prefabs): builds a body under the parent: bones at a person's heights, and the face's parts.</summary>
        public static Avatar Build(Transform parent)
        {
            var go = new GameObject("Avatar");
            go.transform.SetParent(parent, false);
            var avatar = go.AddComponent<Avatar>();
            Transform Bone(string name, Transform under, float y)
            {
                var bone = new GameObject(name).transform;
                bone.SetParent(under, false);
                bone.localPosition = new Vector3(0f, y, 0f);
                return bone;
            }

            avatar.HipBone = Bone("Hips", go.transform, 1f);
            avatar.LowestSpine = Bone("Spine", avatar.HipBone, 0.1f);
            avatar.MiddleSpine = Bone("Spine1", avatar.LowestSpine, 0.15f);
            avatar.UpperSpine = Bone("Spine2", avatar.MiddleSpine, 0.15f);
            var neck = Bone("Neck", avatar.UpperSpine, 0.2f);
            avatar.HeadBone = Bone("Head", neck, 0.1f);
            avatar.LeftShoulder = Bone("LeftShoulder", avatar.UpperSpine, 0.15f);
            avatar.LeftShoulder.localPosition += new Vector3(-0.15f, 0f, 0f);
            avatar.RightShoulder = Bone("RightShoulder", avatar.UpperSpine, 0.15f);
            avatar.RightShoulder.localPosition += new Vector3(0.15f, 0f, 0f);
            avatar.Animation = go.AddComponent<AvatarAnimation>();
            avatar.Animation._animator = go.AddComponent<Animator>();
            avatar.Animation._animator.MapBone(HumanBodyBones.Head, avatar.HeadBone);
            avatar.Eyes = go.AddComponent<EyeController>();
            avatar.EmotionManager = go.AddComponent<AvatarEmotionManager>();
            avatar.LookController = go.AddComponent<AvatarLookController>();
            avatar.Effects = go.AddComponent<AvatarEffects>();
            avatar.Effects.NeckBone = neck;
            var body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            body.name = "Body";
            body.transform.SetParent(go.transform, false);
            body.transform.localPosition = new Vector3(0f, 1f, 0f);
            return avatar;
        }
    }
}
