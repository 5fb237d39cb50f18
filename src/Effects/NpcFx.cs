using Il2CppScheduleOne.NPCs;

namespace OpioidMod.Effects
{
    /// <summary>
    /// One NPC's pose this frame. Zero means untouched.
    /// </summary>
    internal struct PoseTargets
    {
        public float SpineForward;   // + toward the nose, - away
        public float SpineSide;      // + right, - left
        public float HeadForward;
        public float HeadSide;
        public float ShoulderDroop;  // > 0 collapsed down-and-forward, < 0 thrown back

        /// <summary>Arms held up and out.</summary>
        public float ArmsOut;

        /// <summary>Tremor on top of whatever else is offered.</summary>
        public float Shiver;

        /// <summary>Slow sway riding the whole pose.</summary>
        public float Breathe;

        /// <summary>Phase of the breath.</summary>
        public float BreathClock;

        /// <summary>Weapon-less arm action.</summary>
        public ArmAction Arms;

        public bool Scratching;
        public bool ScratchLeft;
        public float ScratchTime;

        /// <summary>
        /// True when any field differs from its zero default, so a default struct reads as
        /// untouched.
        /// </summary>
        public bool Any =>
            SpineForward != 0f || SpineSide != 0f
            || HeadForward != 0f || HeadSide != 0f
            || ShoulderDroop != 0f || ArmsOut != 0f
            || Shiver != 0f || Breathe != 0f
            || Arms != ArmAction.None
            || Scratching;
    }

    /// <summary>
    /// One NPC's share of the OPIOID state: the objects behind it, the per-property
    /// match, the gesture clocks, the withdrawal timing.
    /// </summary>
    internal sealed class NpcFx
    {
        public readonly NPC Npc;
        public readonly System.IntPtr Ptr;
        public readonly string Id;
        public readonly string Name;
        /// <summary>
        /// Gives each NPC its own clock origin so gestures of NPCs created together do not run in
        /// step.
        /// </summary>
        public readonly float Created;   // time at birth — clocks get a personal origin
        /// <summary>
        /// Derived only from the ID, so the same NPC gets the same seed on every creation.
        /// </summary>
        public readonly uint Seed;       // pure function of the ID

        public float Nodded;

        // NPC.Responses path state.
        public string Emotion;
        public int Lids;
        public bool Pupils;
        public float PupilsRefresh;
        public Scaled LookLerp;
        public Scaled BodyRot;
        public Scaled Anim;
        public Scaled Speed;
        public bool AutoLookOwned;
        public bool AutoLookBase;
        public bool IkLow;
        public float Tint;
        public bool Paused;

        // SLIP state.
        public bool DisorientOwned;
        public bool DisorientBase;
        public float KnockoutLength;
        /// <summary>
        /// Negative values mark an unscheduled knockout or ragdoll; real times are never negative.
        /// </summary>
        public float KnockoutAt = -1f;    // -1 = unscheduled
        public float KnockoutUntil = -1f;
        public bool KnockedOut;
        public float RagdollAt = -1f;
        public float RagdollUntil = -1f;
        public bool Ragdolled;
        /// <summary>
        /// Keyed by effect; Since holds the matching start time for each entry.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<Fx, float> Active
            = new System.Collections.Generic.Dictionary<Fx, float>();
        public readonly System.Collections.Generic.Dictionary<Fx, float> Since
            = new System.Collections.Generic.Dictionary<Fx, float>();

        /// <summary>
        /// Each episode carries four timing numbers that are fixed per NPC at construction.
        /// </summary>
        public readonly Episode Drowsy = new Episode(5.5f, 7.5f, 1.5f, 3f);
        public readonly Episode NodOff = new Episode(4.5f, 4.5f, 6f, 11f);
        public readonly Episode Nod    = new Episode(5.9f, 5.9f, 5f, 9f);
        public readonly Episode Scratch = new Episode(1.8f, 1.8f, 3f, 7f);
        public readonly Episode Confused = new Episode(3f, 3f, 9f, 15f);
        public readonly Episode Nausea   = new Episode(2.5f, 2.5f, 9f, 15f);
        public readonly Episode Stumble  = new Episode(0.2f, 0.2f, 4f, 8f);
        public readonly Episode Rub      = new Episode(3f, 3f, 2f, 4f);
        public readonly Episode Bubble   = new Episode(0.2f, 0.2f, 14f, 26f);

        public NpcFx(NPC npc, float now)
        {
            Npc = npc;
            Ptr = npc.Pointer;
            // A missing ID becomes empty, so Seed and Name always have a non-null source.
            Id = npc.ID ?? string.Empty;
            // Falls back to the ID when the NPC has no full name.
            Name = npc.FullName ?? Id;
            Created = now;
            Seed = FxRng.Of(Id);
        }

        public float WithdrawalUntil = -1f;  // -1 = not dying now
        /// <summary>
        /// NaN means no withdrawal has started, and any comparison against it is false.
        /// </summary>
        public float WithdrawalSince = float.NaN; // when the dying started

        // PoseRig state.
        public PoseTargets Pose;
        public bool PoseAllowed;
        public PoseRig Rig;
        /// <summary>
        /// Records that building the rig failed, so the pose is not applied through it.
        /// </summary>
        public bool RigFailed;

        // NpcDisplay state.
        public float NextIndicator;
        public float NextDots;
        public float NextRant;
    }
}
