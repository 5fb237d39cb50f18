using HarmonyLib;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using UnityEngine;
using OpioidMod.Visuals;

namespace OpioidMod.Systems
{
    // A player's own tablet consume animation, copied from the game's
    // mushroom one (ShroomConsumeAnimation) without its third-person
    // equippable.
    internal static class PlayerConsumeAnimation
    {
        // Name of the game's mushroom consume animation used as the template.
        private const string ShroomAnimation = "ShroomConsumeAnimation";

        private static ProductConsumeAnimation tablet;
        private static bool logged;
        private static bool warned;

        // The mod's tablets, which the player swallows instead of snorting.
        private static readonly string[] Tablets = { "opioidmod:oxycodone", "opioidmod:percocet" };

        /// <summary>
        /// Gives the tablets the tablet consume animation. Run after the products are registered
        /// and again once the save has loaded, since the template may only be there by then.
        /// </summary>
        public static void Apply()
        {
            try
            {
                var animation = TabletAnimation();
                if (animation == null)
                {
                    if (!warned)
                    {
                        warned = true;
                        Log.Warning("Your own use animation for tablets: the game's " + ShroomAnimation
                            + " wasn't found, so tablets keep the animation they have until it is.");
                    }
                    return;
                }
                int set = 0;
                foreach (var id in Tablets)
                {
                    var definition = Il2CppScheduleOne.Registry.GetItem(id)?.TryCast<ProductDefinition>();
                    if (definition == null)
                    {
                        continue;
                    }
                    definition.ConsumeAnimation = animation;
                    set++;
                }
                if (set > 0 && !logged)
                {
                    logged = true;
                    Log.Msg("Your own use animation: tablets are swallowed with the eating animation (the shroom one, without the mushroom).");
                }
            }
            catch (System.Exception e)
            {
                if (!warned)
                {
                    warned = true;
                    Log.Warning("Your own use animation for tablets failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Built once and cached. When the template isn't found, this returns null and searches
        /// again on the next call.
        /// </summary>
        private static ProductConsumeAnimation TabletAnimation()
        {
            if (tablet != null)
            {
                return tablet;
            }
            ProductConsumeAnimation template = null;
            // FindObjectsOfTypeAll also finds inactive objects and prefab assets, which a scene
            // search would miss.
            foreach (var candidate in Resources.FindObjectsOfTypeAll<ProductConsumeAnimation>())
            {
                if (candidate != null && candidate.gameObject.name == ShroomAnimation)
                {
                    template = candidate;
                    break;
                }
            }
            if (template == null)
            {
                return null;
            }
            var go = VisualKit.CopyPrefab(template.gameObject, "OpioidMod_TabletConsumeAnimation");
            var animation = go.GetComponent<ProductConsumeAnimation>();
            if (animation == null)
            {
                // Discards a copy that has no animation component, so no useless object is left
                // behind.
                Object.Destroy(go);
                return null;
            }
            // No mushroom in the hand.
            animation._thirdPersonEquippable = null;
            tablet = animation;
            return tablet;
        }
    }
}
