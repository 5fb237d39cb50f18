using HarmonyLib;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Noise;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Vision;

namespace OpioidMod.Effects
{
    /// <summary>
    /// Drives every custom effect each frame, and cleans them up on unload.
    /// </summary>
    internal static class FxEngine
    {
        public static void Tick()
        {
            // A failed settings read keeps the last strength and lets the tick go on.
            try { FxMath.ReadSettings(); } catch { }
            // Each system is wrapped on its own, so one failing doesn't stop the other; each
            // failure is logged once only.
            try { NpcEffects.Tick(); } catch (System.Exception ex) { FxLog.WarnOnce("tick-npc", "Customer effects failed: " + ex.Message); }
            try { PlayerEffects.Tick(); } catch (System.Exception ex) { FxLog.WarnOnce("tick-player", "Your effects failed: " + ex.Message); }
        }

        /// <summary>After the animator has written its pose - where posing effects have to land.</summary>
        public static void LateTick()
        {
            try { NpcPose.LateTick(); } catch (System.Exception ex) { FxLog.WarnOnce("late-npc", "Customer poses failed: " + ex.Message); }
            try { PlayerEffects.LateTick(); } catch (System.Exception ex) { FxLog.WarnOnce("late-player", "Camera sway failed: " + ex.Message); }
        }

        /// <summary>On unload, so nothing we've changed is left behind on a customer or on you.</summary>
        public static void Reset()
        {
            // Both resets run even if the first throws.
            try { NpcEffects.Reset(); } catch { }
            try { PlayerEffects.Reset(); } catch { }
        }
    }

    /// <summary>
    /// These run on every instance, not just the first of a stack - so they apply and clear our own
    /// effects per instance, and never touch anyone else's. The base game already applies and clears
    /// each of its effects once per instance alongside this, so this doesn't disturb its bookkeeping.
    /// </summary>
    [HarmonyPatch(typeof(ProductItemInstance), nameof(ProductItemInstance.ApplyEffectsToNPC))]
    internal static class Patch_FxApplyNpc
    {
        private static void Postfix(ProductItemInstance __instance, NPC __0) { FxHooks.ForNpc(__instance, __0, false); }
    }

    [HarmonyPatch(typeof(ProductItemInstance), nameof(ProductItemInstance.ClearEffectsFromNPC))]
    internal static class Patch_FxClearNpc
    {
        private static void Postfix(ProductItemInstance __instance, NPC __0) { FxHooks.ForNpc(__instance, __0, true); }
    }

    [HarmonyPatch(typeof(ProductItemInstance), nameof(ProductItemInstance.ApplyEffectsToPlayer))]
    internal static class Patch_FxApplyPlayer
    {
        private static void Postfix(ProductItemInstance __instance, Il2CppScheduleOne.PlayerScripts.Player __0) { FxHooks.ForPlayer(__instance, __0, false); }
    }

    [HarmonyPatch(typeof(ProductItemInstance), nameof(ProductItemInstance.ClearEffectsFromPlayer))]
    internal static class Patch_FxClearPlayer
    {
        private static void Postfix(ProductItemInstance __instance, Il2CppScheduleOne.PlayerScripts.Player __0) { FxHooks.ForPlayer(__instance, __0, true); }
    }

    internal static class FxHooks
    {
        public static void ForNpc(ProductItemInstance product, NPC npc, bool clear)
        {
            if (npc == null) return;

            // Customer-side tolerance and overdose: each dose the base game applies is observed, and
            // only an amount past what the customer is used to rolls for an overdose.
            if (!clear && product != null)
            {
                try
                {
                    var customer = npc.GetComponent<Customer>();
                    if (customer != null
                        && OpioidMod.Systems.Tolerance.Observe(customer, product.ID, out var strength))
                    {
                        OpioidMod.Systems.Overdoses.Roll(customer, product.ID, product.Name, strength);
                    }
                }
                catch (System.Exception ex) { Log.Warning("Customer dose tracking: " + ex.Message); }
            }

            // Dose tracking runs before the visual effects, and a failure in either does not stop
            // the other.
            foreach (var fx in Ours(product))
            {
                try
                {
                    if (clear) NpcEffects.Clear(npc, fx);
                    else NpcEffects.Apply(npc, fx);
                }
                catch (System.Exception ex)
                {
                    FxLog.WarnOnce(clear ? "clear-npc" : "apply-npc",
                        (clear ? $"Couldn't clear {fx} from a customer: " : $"Couldn't apply {fx} to a customer: ") + ex.Message);
                }
            }
        }

        public static void ForPlayer(ProductItemInstance product, Il2CppScheduleOne.PlayerScripts.Player player, bool clear)
        {
            // Only the local player's own effects are driven here; reading IsLocalPlayer on a
            // destroyed player throws, which also ends it.
            try { if (player == null || !player.IsLocalPlayer) return; }
            catch { return; }

            foreach (var fx in Ours(product))
            {
                try
                {
                    if (clear) PlayerEffects.Clear(fx);
                    else PlayerEffects.Apply(fx);
                }
                catch (System.Exception ex)
                {
                    FxLog.WarnOnce(clear ? "clear-player" : "apply-player",
                        (clear ? $"Couldn't clear {fx} from you: " : $"Couldn't apply {fx} to you: ") + ex.Message);
                }
            }
        }

        /// <summary>Our effects this product carries, read off the product itself so a stack applies each one once.</summary>
        private static System.Collections.Generic.List<Fx> Ours(ProductItemInstance product)
        {
            var list = new System.Collections.Generic.List<Fx>();
            if (product == null) return list;

            try
            {
                var def = product.Definition?.TryCast<ProductDefinition>();
                var effects = def?.Properties;
                if (effects == null) return list;

                for (var i = 0; i < effects.Count; i++)
                {
                    var effect = effects[i];
                    // Duplicates are dropped so an effect listed twice on a product is applied
                    // once per call.
                    if (effect != null && FxCatalog.TryGet(effect.ID, out var fx) && !list.Contains(fx)) list.Add(fx);
                }
            }
            catch (System.Exception ex) { FxLog.WarnOnce("product-effects", "Couldn't read a product's effects: " + ex.Message); }

            return list;
        }
    }

    /// <summary>
    /// Some effects stop a sight or sound reaching the customer at all - there's nothing to take off
    /// afterwards once it has alerted them - so these prefixes skip the event outright.
    /// </summary>
    [HarmonyPatch(typeof(NPCAwareness), nameof(NPCAwareness.VisionEvent))]
    internal static class Patch_FxVision
    {
        private static bool Prefix(NPCAwareness __instance, VisionEventReceipt vEvent)
        {
            // With no customer under any effect the check is skipped and the event passes; any
            // exception lets the event through to the game.
            try { return NpcEffects.Count == 0 || !NpcEffects.IgnoreVision(__instance.npc, vEvent); }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(NPCAwareness), nameof(NPCAwareness.NoiseEvent))]
    internal static class Patch_FxNoise
    {
        private static bool Prefix(NPCAwareness __instance, NoiseEvent nEvent)
        {
            // Returning false skips the game's handling, so the noise never reaches this customer
            // at all.
            try { return NpcEffects.Count == 0 || !NpcEffects.IgnoreNoise(__instance.npc, nEvent); }
            catch { return true; }
        }
    }
}
