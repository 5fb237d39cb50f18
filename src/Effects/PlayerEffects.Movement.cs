using System;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace OpioidMod.Effects
{
    /// <summary>The player's walking speed and sway, and the moments
    /// clouded judgment lets nothing be used.</summary>
    internal static partial class PlayerEffects
    {
        /// <summary>Slows the player by <paramref name="speed"/> on the
        /// movement's own speed multiplier, and while
        /// <paramref name="camSway"/> leaves them disoriented (the game's
        /// swaying view) and unable to sprint. Speed 1 without sway hands
        /// both back.</summary>
        private static void SetMovement(PlayerMovement move, float speed, bool camSway)
        {
            // A new movement instance never carried our factor or blocker, so what was held on the
            // old one is dropped rather than taken back from this one.
            if (move.Pointer != movePtr)
            {
                movePtr = move.Pointer;
                speedWritten = 1f;
                speedOwned = sprintBlocked = false;
            }

            // Our factor is divided back out of whatever the multiplier shows instead of a saved
            // value being written back, so a change the game makes meanwhile (another product's
            // speed boost) is kept.
            float current = move.MoveSpeedMultiplier;
            float own = speedOwned ? current / speedWritten : current;

            if (Mathf.Abs(speed - 1f) < 0.001f)
            {
                if (speedOwned)
                {
                    move.MoveSpeedMultiplier = own;
                    speedOwned = false;
                    speedWritten = 1f;
                }
            }
            else if (!speedOwned || Mathf.Abs(speed - speedWritten) > 0.0001f)
            {
                // Written only when the factor changes, so an unchanged one doesn't drift through
                // rounding frame after frame.
                move.MoveSpeedMultiplier = own * speed;
                speedWritten = speed;
                speedOwned = true;
            }

            Player player = Il2CppScheduleOne.PlayerScripts.Player.Local;

            if (camSway)
            {
                if (!sprintBlocked)
                {
                    move.AddSprintBlocker(Label);
                    sprintBlocked = true;
                }

                // Asserted every tick, so the game clearing it as one of its own effects ends does
                // not stop the sway.
                if (player != null && !player.Disoriented)
                {
                    player.Disoriented = true;
                }
            }
            else if (sprintBlocked)
            {
                // sprintBlocked marks the sway as ours, so the blocker and the disorientation are
                // handed back together.
                move.RemoveSprintBlocker(Label);
                sprintBlocked = false;

                if (player != null)
                {
                    player.Disoriented = false;
                }
            }
        }

        /// <summary>Clouded judgment: now and then, reaching for something
        /// new to use goes nowhere for a moment. Each new thing the player
        /// looks at rolls the chance, and a block is followed by a
        /// cool-down.</summary>
        private static void UpdateHoverBlock(float now, float sharp)
        {
            InteractionManager manager = Singleton<InteractionManager>.InstanceExists
                ? Singleton<InteractionManager>.Instance
                : null;
            InteractableObject hovered = manager != null ? manager.hoveredInteractableObject : null;
            nint pointer = hovered != null ? hovered.Pointer : IntPtr.Zero;

            // Only a change of what is looked at rolls, so holding the view on one thing does not
            // roll again every frame.
            if (pointer == lastHovered)
            {
                return;
            }

            lastHovered = pointer;

            if (pointer == IntPtr.Zero || now < hoverBlockUntil || now < hoverCooldownUntil)
            {
                return;
            }

            // 25 % at strength 1, about 31 % at the 1.25 cap.
            if (UnityEngine.Random.value >= 0.25f * sharp)
            {
                return;
            }

            // The block lasts 0.8 to 1.6 s at strength 1, and at least 6 s pass after it before
            // the next one.
            hoverBlockUntil = now + (FxMath.Range(0.8f, 1.6f) * sharp);
            hoverCooldownUntil = hoverBlockUntil + 6f;
        }
    }
}
