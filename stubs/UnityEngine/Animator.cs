// Stand-in for UnityEngine.Animator: playback speed and the humanoid bones the world maps; it animates nothing.
namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Head = 10,
    }

    public sealed class Animator : Behaviour
    {
        private Dictionary<HumanBodyBones, Transform> bones = new();

        public float speed { get; set; } = 1f;

        /// <summary>Whether a humanoid rig is mapped.</summary>
        public bool isHuman => bones.Count > 0;

        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => bones.TryGetValue(humanBoneId, out var bone) ? bone : null;

        /// <summary>Not Unity's: the game world maps a humanoid bone to a transform, as an avatar does.</summary>
        public void MapBone(HumanBodyBones humanBoneId, Transform bone) => bones[humanBoneId] = bone;
    }
}
