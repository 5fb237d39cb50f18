namespace OpioidMod
{
    using System;
    using System.Collections.Generic;
    using HarmonyLib;
    using Il2CppScheduleOne.ItemFramework;
    using Il2CppScheduleOne.ObjectScripts;
    using UnityEngine;

    /// <summary>
    /// Items the drying rack takes, hung there by their stalks. The rack shows an item by its shelf
    /// model; for these items the model inside it, found by name, is turned upside down about the
    /// item's own origin, so the bundle hangs from the line with its pods down.
    /// </summary>
    internal static class RackHanging
    {
        // The hanging pose per model name, worked out from the shelf model, with the item's name
        // for the log.
        private static readonly Dictionary<string, (string Name, Vector3 Position, Quaternion Rotation)> poses =
            new(StringComparer.Ordinal);

        private static bool hungLogged;
        private static bool warned;

        /// <summary>
        /// Records how the item's model hangs on the drying rack. Runs after the item's look has
        /// been applied, so its shelf model already holds the model named
        /// <paramref name="modelName"/>. Without that model the item hangs as it sits on a shelf.
        /// </summary>
        public static void Setup(string id, string name, string modelName)
        {
            var def = Il2CppScheduleOne.Registry.GetItem(id)?.TryCast<StorableItemDefinition>();
            var shelf = def?.StoredItem;
            var model = shelf != null ? shelf.transform.Find(modelName) : null;
            if (model == null)
            {
                Log.Warning($"{name}: its shelf model has no {modelName}, so it goes on the drying rack but hangs as it sits on a shelf.");
                return;
            }

            // Half a turn about the x axis, taken about the item's origin: the stalks come to the
            // top, where the rack holds the item, and the pods hang below.
            Quaternion flip = Quaternion.Euler(180f, 0f, 0f);
            poses[modelName] = (name, flip * model.localPosition, flip * model.localRotation);
            Log.Msg($"{name}: goes on the drying rack, hanging by its stalks.");
        }

        /// <summary>
        /// After the rack has redrawn what hangs on it: every copy of a hanging model on the rack is
        /// put in its hanging pose. The pose is set outright, so running this again changes
        /// nothing.
        /// </summary>
        public static void Hang(DryingRack rack)
        {
            if (poses.Count == 0) return;

            int hung = 0;
            string what = null;
            foreach (var part in rack.GetComponentsInChildren<Transform>(true))
            {
                if (!poses.TryGetValue(part.name, out var pose)) continue;
                part.localPosition = pose.Position;
                part.localRotation = pose.Rotation;
                hung++;
                what ??= pose.Name;
            }

            // Logged once, the first time something hangs.
            if (hung > 0 && !hungLogged)
            {
                hungLogged = true;
                Log.Msg($"Drying rack: {hung} bundle(s) of {what} hung by the stalks.");
            }
        }

        /// <summary>
        /// Only the first failure is logged, since the rack redraws often.
        /// </summary>
        public static void Warn(Exception e)
        {
            if (warned) return;
            warned = true;
            Log.Warning("Drying rack: couldn't hang the items by their stalks, so they hang as they sit on a shelf: " + e.Message);
        }
    }

    /// <summary>
    /// Runs after the rack redraws its hanging items. A failure is only logged, so the rack keeps
    /// working and its items keep the shelf pose.
    /// </summary>
    [HarmonyPatch(typeof(DryingRack), "RefreshHangingVisuals")]
    internal static class Patch_RackHangingVisuals
    {
        private static void Postfix(DryingRack __instance)
        {
            try
            {
                if (__instance != null) RackHanging.Hang(__instance);
            }
            catch (Exception e)
            {
                RackHanging.Warn(e);
            }
        }
    }
}
