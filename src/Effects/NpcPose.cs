using HarmonyLib;
using UnityEngine;

namespace OpioidMod.Effects
{
    internal sealed class BoneRec
    {
        public readonly Transform Bone;
        /// <summary>
        /// Base is the bone's localRotation as found at the start of this frame's posing, before
        /// any of our rotations go on. Release restores it.
        /// </summary>
        public Quaternion Base;      // foreign localRotation made this frame
        /// <summary>
        /// Written is compared bit for bit against the live localRotation. A match means nothing
        /// else wrote the bone after us.
        /// </summary>
        public Quaternion Written;   // what we set it to, for the round-trip check
        public bool Has;

        public BoneRec(Transform bone) => Bone = bone;
    }

    internal sealed class PoseRig
    {
        public readonly System.Collections.Generic.List<BoneRec> All = new System.Collections.Generic.List<BoneRec>();
        public BoneRec Lowest, Middle, Neck, Head, LClav, RClav, LUpper, RUpper, LFore, RFore;
        public bool Posed;

        // Smoothed current weights, eased toward PoseState every frame.
        public float SpineForward, SpineSide, HeadForward, HeadSide, Droop, ArmsOut, Shiver, Breathe;
        public ArmAction Arms;
        public float ArmWeight;
        public bool ScratchLeft;
        public float ScratchWeight;
        public float Phase;

        /// <summary>
        /// These are the release thresholds. Angles count as settled under 0.05 degrees, and the
        /// weights under 0.01. Until then, a customer with no pose targets keeps being eased back.
        /// </summary>
        public bool Settled =>
            Mathf.Abs(SpineForward) < 0.05f && Mathf.Abs(SpineSide) < 0.05f &&
            Mathf.Abs(HeadForward) < 0.05f && Mathf.Abs(HeadSide) < 0.05f &&
            Mathf.Abs(Droop) < 0.05f && Mathf.Abs(ArmsOut) < 0.05f &&
            Shiver < 0.01f && Breathe < 0.01f && ArmWeight < 0.01f && ScratchWeight < 0.01f;
    }

    internal static class NpcPose
    {
        private static bool loggedRig;

        /// <summary>
        /// Posing has to happen at the animator's final say. Posing here, last, writes
        /// the spine and head rotations straight onto the bones every frame.
        /// </summary>
        public static void LateTick()
        {
            if (NpcEffects.Count == 0) return;

            float now = Time.time;
            // The cap keeps a hitch frame from making the eases and MoveTowards steps jump most of
            // the way at once.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);

            foreach (var st in NpcEffects.States)
            {
                try
                {
                    if (!st.PoseAllowed || st.Npc == null || st.Npc.WasCollected)
                    {
                        Release(st);
                        continue;
                    }

                    if (st.Rig == null)
                    {
                        // A rig is built only when there is something to pose. RigFailed makes a
                        // failed build permanent, so it isn't retried every frame.
                        if (!st.Pose.Any || st.RigFailed)
                            continue;

                        var avatar = st.Npc.Avatar;
                        st.Rig = avatar != null ? Build(st, avatar) : null;
                        if (st.Rig == null)
                        {
                            st.RigFailed = true;
                            continue;
                        }
                    }

                    var rig = st.Rig;
                    Smooth(rig, st.Pose, dt);

                    if (!st.Pose.Any && rig.Settled)
                    {
                        Release(st);
                        continue;
                    }

                    Apply(st, rig, now);
                }
                catch (System.Exception ex)
                {
                    // Any exception turns posing off for this customer for good. The warning is
                    // logged once only, and the release is attempted without letting a second
                    // failure escape.
                    st.RigFailed = true;
                    FxLog.WarnOnce("npc-pose", "Customer poses are off for " + st.Name + ": " + ex.Message);
                    try { Release(st); } catch { }
                }
            }
        }

        /// <summary>
        /// Hand every bone back to whoever owns it. Called as a customer leaves — the avatar
        /// is about to be recycled for someone else, and a pose left on her would be theirs.
        /// </summary>
        public static void Release(NpcFx st)
        {
            var rig = st.Rig;
            // Posed is cleared before the loop, so a second call, or one after a failed Apply,
            // does nothing.
            if (rig == null || !rig.Posed) return;
            rig.Posed = false;

            // Undo only a bone the avatar hasn't touched for itself since; if it has, ours
            // is already history and clobbering it would fight the animator.
            foreach (var rec in rig.All)
            {
                if (!rec.Has) continue;
                rec.Has = false;
                // Restore only on an exact match. Any other value came from the avatar's own
                // animation and is newer than ours.
                if (rec.Bone != null && Same(rec.Bone.localRotation, rec.Written))
                    rec.Bone.localRotation = rec.Base;
            }

            rig.SpineForward = rig.SpineSide = rig.HeadForward = rig.HeadSide = 0f;
            rig.Droop = rig.ArmsOut = rig.Shiver = rig.Breathe = 0f;
            rig.ArmWeight = rig.ScratchWeight = 0f;
            rig.Arms = ArmAction.None;
        }

        private static void Smooth(PoseRig rig, PoseTargets target, float dt)
        {
            // This is a frame-rate independent ease: k = 1 - e^(-9·dt). At 60 fps, dt ≈ 0.0167
            // gives k ≈ 0.14. At the 0.1 s cap, k ≈ 0.59.
            float k = 1f - Mathf.Exp(-9f * dt);
            rig.SpineForward = Mathf.Lerp(rig.SpineForward, target.SpineForward, k);
            rig.SpineSide = Mathf.Lerp(rig.SpineSide, target.SpineSide, k);
            rig.HeadForward = Mathf.Lerp(rig.HeadForward, target.HeadForward, k);
            rig.HeadSide = Mathf.Lerp(rig.HeadSide, target.HeadSide, k);
            rig.Droop = Mathf.Lerp(rig.Droop, target.ShoulderDroop, k);
            rig.ArmsOut = Mathf.Lerp(rig.ArmsOut, target.ArmsOut, k);
            rig.Shiver = Mathf.MoveTowards(rig.Shiver, target.Shiver, dt * 2f);
            rig.Breathe = Mathf.MoveTowards(rig.Breathe, target.Breathe, dt);

            if (target.Arms != rig.Arms)
            {
                // Swap actions through zero rather than blending two different poses.
                rig.ArmWeight = Mathf.MoveTowards(rig.ArmWeight, 0f, dt * 4f);
                // The new action is only adopted once the weight reaches exactly 0, so the arm
                // passes through its neutral pose between actions.
                if (rig.ArmWeight <= 0f) rig.Arms = target.Arms;
            }
            else if (rig.Arms != ArmAction.None)
                rig.ArmWeight = Mathf.MoveTowards(rig.ArmWeight, 1f, dt * 3f);

            // The weight ramps up only when no scratch is running or it is already on the
            // requested arm. A switch to the other arm first fades the current one to zero.
            if (target.Scratching && (rig.ScratchWeight <= 0f || target.ScratchLeft == rig.ScratchLeft))
            {
                rig.ScratchLeft = target.ScratchLeft;
                rig.ScratchWeight = Mathf.MoveTowards(rig.ScratchWeight, 1f, dt * 6f);
            }
            else
                // Not scratching, or still winding down one arm before starting the other.
                rig.ScratchWeight = Mathf.MoveTowards(rig.ScratchWeight, 0f, dt * 4f);
        }

        private static void Apply(NpcFx st, PoseRig rig, float now)
        {
            // On the avatar when there is one, else on the NPC itself.
            var root = st.Npc.Avatar != null ? st.Npc.Avatar.transform : st.Npc.transform;
            Vector3 right = root.right, fwd = root.forward, up = root.up;
            // Scale the arm angles, capped so they aren't yanked too far.
            float h = Mathf.Min(FxMath.Strength, 1.2f);

            // Rebase every touched bone off its FINAL LateUpdate rotation before writing
            // anything.
            foreach (var rec in rig.All) Begin(rec);
            rig.Posed = true;

            // ---- Breathing, shiver, craving.
            float slump = rig.Breathe * 3.5f *
                (0.5f - 0.5f * Mathf.Cos(st.Pose.BreathClock / 7f * Mathf.PI * 2f));
            // Two sines at 47 and 31 rad/s, weighted 0.6 and 0.4, give an irregular tremor of up
            // to ±2.2 degrees at full Shiver. Phase offsets each customer.
            float twitch = rig.Shiver * 2.2f *
                (Mathf.Sin(now * 47f + rig.Phase) * 0.6f + Mathf.Sin(now * 31f + rig.Phase * 2f) * 0.4f);

            // ---- Spine. Side-lean spreads down from Middle to Lowest.
            bool twoSpine = rig.Middle != null;
            // With two spine bones the forward bend is split 0.4 low and 0.6 middle, and the side
            // lean 0.5 and 0.5, so the total still equals the target. With only Lowest, it takes
            // all of it.
            float lowPart = twoSpine ? 0.4f : 1f;
            Rotate(rig.Lowest, Quaternion.AngleAxis(rig.SpineSide * (twoSpine ? 0.5f : 1f), fwd) *
                               Quaternion.AngleAxis(rig.SpineForward * lowPart, right));
            Rotate(rig.Middle, Quaternion.AngleAxis(rig.SpineSide * 0.5f + twitch, fwd) *
                               Quaternion.AngleAxis(rig.SpineForward * 0.6f - slump, right) *
                               Quaternion.AngleAxis(twitch * 0.5f, up));

            // ---- Neck and head.
            bool twoStep = rig.Neck != null;
            Rotate(rig.Neck, Quaternion.AngleAxis(rig.HeadSide * 0.4f, fwd) *
                             Quaternion.AngleAxis(rig.HeadForward * 0.4f, right));
            // With a neck bone present, the neck takes 0.4 of the head angles and the head 0.6.
            float headPart = twoStep ? 0.6f : 1f;
            Rotate(rig.Head, Quaternion.AngleAxis(rig.HeadSide * headPart, fwd) *
                             Quaternion.AngleAxis(rig.HeadForward * headPart + slump * 0.3f, right));

            // ---- Shoulders: the sway, the clutch, and a shrug while shivering. The arms
            // travel with their shoulder; never animate shoulder position, that's what pops them out.
            float shrug = rig.Droop + Mathf.Abs(twitch) * 0.8f;
            Rotate(rig.LClav, Quaternion.AngleAxis(+shrug, fwd));
            Rotate(rig.RClav, Quaternion.AngleAxis(-shrug, fwd));
            ArmPose(rig, -1f, rig.LUpper, rig.LFore, right, fwd, up, now, h);
            ArmPose(rig, +1f, rig.RUpper, rig.RFore, right, fwd, up, now, h);
        }

        private static void ArmPose(PoseRig rig, float side, BoneRec upper, BoneRec fore,
                                    Vector3 right, Vector3 fwd, Vector3 up, float now, float k)
        {
            var shoulder = Quaternion.identity;
            var elbow = Quaternion.identity;

            if (rig.ArmsOut > 0.01f)
            {
                // Out from the body and clear of it.
                float spread = rig.ArmsOut;
                shoulder = Quaternion.AngleAxis(side * spread, fwd) * shoulder;
                elbow = Quaternion.AngleAxis(-0.4f * spread, right) * elbow;
            }

            float w = rig.ArmWeight;
            if (w > 0.001f)
            {
                switch (rig.Arms)
                {
                    case ArmAction.None:
                        break;

                    // Forearms across the middle, elbows out.
                    case ArmAction.HoldStomach:
                        shoulder = Quaternion.AngleAxis(-side * 8f * w * k, fwd) *
                                   Quaternion.AngleAxis(-22f * w * k, right) * shoulder;
                        elbow = Quaternion.AngleAxis(-side * 42f * w * k, up) *
                                Quaternion.AngleAxis(-72f * w * k, right) * elbow;
                        break;

                    // Elbows come in and the forearms work back and forth across the body.
                    case ArmAction.RubArms:
                        float rub = 8f * Mathf.Sin(now * 14f + side);
                        shoulder = Quaternion.AngleAxis(-side * 12f * w * k, fwd) *
                                   Quaternion.AngleAxis(-35f * w * k, right) * shoulder;
                        elbow = Quaternion.AngleAxis(-side * (68f + rub) * w * k, up) *
                                Quaternion.AngleAxis(-95f * w * k, right) * elbow;
                        break;
                }
            }

            // Scratching works its side too, over whatever else the arm is doing it.
            float sw = rig.ScratchWeight;
            // The scratch applies only to the arm on the chosen side, where side is -1 for left
            // and +1 for right. It is layered onto any stomach or rub pose already built.
            if (sw > 0.001f && ((rig.ScratchLeft && side < 0f) || (!rig.ScratchLeft && side > 0f)))
            {
                // Bent hard, skin over bone.
                float rake = 12f * Mathf.Sin(now * 25f);
                shoulder = Quaternion.AngleAxis(-side * 18f * sw * k, fwd) *
                           Quaternion.AngleAxis(-55f * sw * k, right) * shoulder;
                elbow = Quaternion.AngleAxis(-side * 35f * sw * k, up) *
                        Quaternion.AngleAxis(-(100f + rake) * sw * k, right) * elbow;
            }

            Rotate(upper, shoulder);
            Rotate(fore, elbow);
        }

        private static void Begin(BoneRec rec)
        {
            var t = rec.Bone;
            var q = t.localRotation;
            // An exact match means the animator skipped this bone since our last write. Without
            // the undo, each frame's pose would stack on the previous one and the bone would spin
            // away.
            if (rec.Has && Same(q, rec.Written))
            {
                // Our own last write, untouched. Take it back so rotating off it doesn't
                // compound a fresh pose on top of the old one.
                t.localRotation = rec.Base;
                q = rec.Base;
            }
            rec.Base = q;
        }

        private static void Rotate(BoneRec rec, Quaternion world)
        {
            if (rec == null) return;
            var t = rec.Bone;
            // This is a world-space pre-multiply, so the axes from the root act in world terms
            // whatever the bone's parent frame. An identity rotation leaves the bone alone but
            // still records it as written.
            if (!IsIdentity(world)) t.rotation = world * t.rotation;
            rec.Written = t.localRotation;
            rec.Has = true;
        }

        private static bool Same(Quaternion a, Quaternion b) =>
            a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;

        /// <summary>
        /// This ignores w on purpose. q and -q give the same rotation, so a near-zero x, y and z
        /// means no turn either way.
        /// </summary>
        private static bool IsIdentity(Quaternion q) =>
            Mathf.Abs(q.x) < 1e-6f && Mathf.Abs(q.y) < 1e-6f && Mathf.Abs(q.z) < 1e-6f;

        // ---------------------------------------------------------------- the rig

        internal static Transform HeadOf(Il2CppScheduleOne.AvatarFramework.Avatar avatar)
        {
            if (avatar == null) return null;
            var animation = avatar.Animation;
            var animator = animation != null ? animation._animator : null;
            if (animator == null || !animator.isHuman) return null;
            return animator.GetBoneTransform(HumanBodyBones.Head);
        }

        private static PoseRig Build(NpcFx st, Il2CppScheduleOne.AvatarFramework.Avatar avatar)
        {
            // The pointer value gives a fixed per-customer phase below 13.7 radians, so shivers
            // don't sync across customers.
            var rig = new PoseRig { Phase = (st.Ptr.ToInt64() % 1000) * 0.0137f };

            var lowest = avatar.LowestSpine;
            var middle = avatar.MiddleSpine;
            var head = HeadOf(avatar);                            // skull, Mixamo Head
            var neck = avatar.Effects != null ? avatar.Effects.NeckBone : null;  // short piece BELOW the skull

            rig.Lowest = Add(rig, lowest);
            // The middle spine is skipped when it is the same transform as the lowest, so one bone
            // doesn't get the bend twice.
            if (middle != null && (lowest == null || middle != lowest)) rig.Middle = Add(rig, middle);
            // The neck slot is kept only when it is a distinct bone. Add would also reject a
            // duplicate, but the head must keep its own slot.
            if (neck != null && neck != head && neck != middle) rig.Neck = Add(rig, neck);
            rig.Head = Add(rig, head);

            var root = avatar.transform;
            Arm(rig, avatar.LeftShoulder, root, out rig.LClav, out rig.LUpper, out rig.LFore);
            Arm(rig, avatar.RightShoulder, root, out rig.RClav, out rig.RUpper, out rig.RFore);

            // No usable bones at all counts as a failed build. The caller then sets RigFailed.
            if (rig.All.Count == 0) return null;

            // The bone layout is logged for the first customer rigged only.
            if (!loggedRig)
            {
                loggedRig = true;
                Log.Msg($"Customer pose bones ({st.Name}): spine {Name(lowest)}/{Name(middle)}, neck {Name(rig.Neck?.Bone)}, " +
                        $"head {Name(head)}, left arm {Name(rig.LClav?.Bone)}>{Name(rig.LUpper?.Bone)}>{Name(rig.LFore?.Bone)}, " +
                        $"right arm {Name(rig.RClav?.Bone)}>{Name(rig.RUpper?.Bone)}>{Name(rig.RFore?.Bone)}.");
            }

            return rig;
        }

        // ---------------------------------------------------------------- discovery
        //
        // No child-name table anywhere: these rigs follow the UMA/Mixamo chain, so the
        // structure can be told from the geometry. A shoulder whose main child runs
        // sideways rather than along the body's up axis is a clavicle, with the upper arm
        // and forearm below it; otherwise the shoulder bone is the upper arm itself.

        private static void Arm(PoseRig rig, Transform shoulder, Transform root,
                                out BoneRec clavicle, out BoneRec upper, out BoneRec fore)
        {
            upper = fore = null;
            clavicle = null;
            if (shoulder == null) return;

            var a = MainChild(shoulder);
            if (a == null) return;

            var seg = a.position - shoulder.position;
            // A main child that runs less than 60 degrees from the body's up axis (|cos| < 0.5)
            // means the shoulder points sideways and is a clavicle. A zero-length segment never
            // counts.
            bool sideways = seg.sqrMagnitude > 1e-6f &&
                            Mathf.Abs(Vector3.Dot(seg.normalized, root.up)) < 0.5f;

            if (sideways)
            {
                clavicle = Add(rig, shoulder);
                upper = Add(rig, a);
                fore = Add(rig, MainChild(a));
            }
            else
            {
                upper = Add(rig, shoulder);
                fore = Add(rig, a);
            }
        }

        /// <summary>
        /// The child the rest of its branch grows out of: the one with the most descendants.
        /// A leaf end bone leads nowhere.
        /// </summary>
        private static Transform MainChild(Transform bone)
        {
            if (bone == null) return null;

            Transform best = null;
            // Starting at -1 lets a childless child still win, so any bone with children returns
            // one. A bone with no children returns null.
            int bestSize = -1;
            int n = bone.childCount;
            for (int i = 0; i < n; i++)
            {
                var child = bone.GetChild(i);
                int size = Descendants(child, 0);
                if (size > bestSize) { best = child; bestSize = size; }
            }
            return best;
        }

        private static int Descendants(Transform t, int depth)
        {
            // The depth limit bounds the recursion on deep or odd hierarchies. Sizes past 12
            // levels are undercounted, which is enough to rank siblings.
            if (depth > 12) return 0;
            int total = 0;
            int n = t.childCount;
            for (int i = 0; i < n; i++) total += 1 + Descendants(t.GetChild(i), depth + 1);
            return total;
        }

        private static BoneRec Add(PoseRig rig, Transform bone)
        {
            if (bone == null) return null;
            // A duplicate bone returns null, so that slot stays empty rather than sharing a
            // record. Otherwise the same transform would be rotated twice per frame.
            foreach (var other in rig.All) if (other.Bone == bone) return null;   // a bone drives at most one slot
            var rec = new BoneRec(bone);
            rig.All.Add(rec);
            return rec;
        }

        private static string Name(Transform t) => t != null ? t.name : "-";
    }
}
