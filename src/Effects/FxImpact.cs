using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts.Health;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI;

namespace OpioidMod.Effects
{
    /// <summary>
    /// Scales the impact force an NPC receives while any NPC effects are active.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(NPC), nameof(NPC.ProcessImpactForce))]
    internal static class Patch_FxImpact
    {
        /// <summary>
        /// Harmony binds force by reference, so the multiplied value is what the original method
        /// receives.
        /// </summary>
        private static void Prefix(NPC __instance, ref float force)
        {
            // Any exception is swallowed so the original method always runs with whatever force
            // stands.
            try
            {
                // Skips the factor lookup entirely when no NPC carries an effect.
                if (NpcEffects.Count > 0)
                {
                    // The factor is asked for with the unscaled force, so it can depend on how
                    // hard the hit was.
                    force *= NpcEffects.ImpactFactor(__instance, force);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// The dealer's product reads better than it should.
    /// Adds a bonus proportional to how many of this customer's preferred properties
    /// ours carries, capped at 1 (or at the original score if that was already higher).
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Customer), nameof(Customer.GetProductEnjoyment), new System.Type[]
    {
        typeof(ProductDefinition),
        typeof(Il2CppScheduleOne.ItemFramework.EQuality),
    })]
    internal static class Patch_FxEnjoyment
    {
        // Running first means later postfixes see the already raised score.
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
        private static void Postfix(Customer __instance, ProductDefinition product, ref float __result)
        {
            if (!FxCatalog.InUse || product == null) return;

            try
            {
                // A null list means the product has no catalogued properties, and the score is
                // left alone.
                string[] ours = FxCatalog.OldEffectsFor(product.ID);
                if (ours == null) return;

                var liked = __instance.CustomerData?.PreferredProperties;
                if (liked == null || liked.Count == 0) return;

                int hits = 0;
                for (int i = 0; i < liked.Count; i++)
                {
                    string id = liked[i]?.ID;
                    if (id == null) continue;
                    for (int j = 0; j < ours.Length; j++)
                    {
                        // Case is ignored, and each preferred property counts at most once thanks
                        // to the break.
                        if (string.Equals(ours[j], id, System.StringComparison.OrdinalIgnoreCase))
                        {
                            hits++;
                            break;
                        }
                    }
                }
                if (hits == 0) return;

                // Example: 2 of 4 liked properties matched gives half of PROPERTY_MAX_EFFECT as
                // the bonus.
                float bonus = (float)hits / liked.Count * Customer.PROPERTY_MAX_EFFECT;
                // The ceiling is 1, or the original score when that already exceeds 1, so the
                // bonus never lowers a result.
                __result = UnityEngine.Mathf.Min(__result + bonus, UnityEngine.Mathf.Max(1f, __result));
            }
            catch { }
        }
    }

    /// <summary>
    /// Whatever dealt the damage, we only multiply the local player's share.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.TakeDamage))]
    internal static class Patch_FxPlayerDamage
    {
        private static void Prefix(PlayerHealth __instance, ref float damage)
        {
            try
            {
                // Zero or negative damage and other players' health pass through unchanged.
                if (damage > 0f
                    && __instance.Player != null
                    && __instance.Player.IsLocalPlayer)
                {
                    damage *= PlayerEffects.DamageFactor();
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// While the high blocks interaction, report that something is blocking it.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Il2CppScheduleOne.Interaction.InteractionManager), nameof(Il2CppScheduleOne.Interaction.InteractionManager.IsAnythingBlockingInteraction))]
    internal static class Patch_FxInteraction
    {
        private static void Postfix(ref bool __result)
        {
            // Only turns false into true; a block reported by the game is never cleared here.
            if (!__result && PlayerEffects.InteractionBlocked)
                __result = true;
        }
    }

    /// <summary>
    /// Slurs a line of dialogue by prefixing it with whatever slip the player effects offer.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(DialogueCanvas), nameof(DialogueCanvas.DisplayDialogueNode))]
    internal static class Patch_FxDialogue
    {
        private static void Prefix(ref string dialogueText)
        {
            try
            {
                // Empty or null lines are left as they are, so no bare slip is shown.
                if (string.IsNullOrEmpty(dialogueText)) return;
                string mark = PlayerEffects.DialogueSlip();
                // A null slip means this line stays clean.
                if (mark != null)
                    dialogueText = mark + dialogueText;
            }
            catch { }
        }
    }
}
