using System;
using HarmonyLib;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Phone.ProductManagerApp;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace OpioidMod
{
    /// <summary>
    /// Lists our drugs under their own Opioids section in the phone's Product Manager:
    /// the first time one of our products gets an entry, the game's Cocaine section is
    /// cloned, emptied, relabelled and added to the app's list of sections.
    /// </summary>
    [HarmonyPatch(typeof(ProductManagerApp), nameof(ProductManagerApp.CreateEntry))]
    internal static class PhoneCategory
    {
        private const string ContainerName = "OpioidMod_ProductTypeContainer";

        /// <summary>Our drugs' type, one past the game's own.</summary>
        private const EDrugType OpioidsType = (EDrugType)5;

        private static bool reportedError;
        private static readonly Color LabelColor = new Color(0.95f, 0.68f, 0.32f, 1f);

        private static void Prefix(ProductManagerApp __instance, ProductDefinition definition)
        {
            try
            {
                // Only our products, with IDs starting "opioidmod:" in any case, trigger the
                // section. Anything else goes through untouched.
                if (definition == null ||
                    !definition.ID.StartsWith("opioidmod:", StringComparison.OrdinalIgnoreCase))
                    return;
                EnsureContainer(__instance);
            }
            catch (Exception e)
            {
                // A failure is logged only once. The game's own CreateEntry still runs, since the
                // prefix returns void.
                if (!reportedError) { reportedError = true; Log.Error($"Could not add the Opioids section to the phone: {e}"); }
            }
        }

        /// <summary>
        /// Adds the Opioids section unless the app already has one, cloned from the
        /// Cocaine section (or the first section there is).
        /// </summary>
        private static void EnsureContainer(ProductManagerApp app)
        {
            if (app == null || app.ProductTypeContainers == null) return;
            ProductTypeContainer source = null;
            for (int i = 0; i < app.ProductTypeContainers.Count; i++)
            {
                var container = app.ProductTypeContainers[i];
                if (container == null) continue;
                // If an Opioids section already exists, nothing is done, so a section is never
                // added twice.
                if (container.DrugType == OpioidsType) return;
                // The Cocaine section is preferred. Until it turns up, the first section that
                // isn't null stands in.
                if (container.DrugType == EDrugType.Cocaine || source == null)
                    source = container;
            }
            if (source == null || source.transform.parent == null) return;

            var clone = UnityEngine.Object.Instantiate(source.gameObject, source.transform.parent);
            clone.name = ContainerName;
            // The new section goes straight after the one it was cloned from.
            clone.transform.SetSiblingIndex(source.transform.GetSiblingIndex() + 1);

            var bare = clone.GetComponent<ProductTypeContainer>();
            bare._drugType = OpioidsType;

            // The clone starts with the source's entries: remove them all but the
            // "none" display.
            var entries = bare.Enteries;
            // Children are removed from the back, so removing one doesn't shift the indices still
            // to be visited. They are deactivated first because Destroy only takes effect at the
            // end of the frame.
            for (int i = entries.childCount - 1; i >= 0; i--)
            {
                var child = entries.GetChild(i).gameObject;
                if (bare._noneDisplay != null && child == bare._noneDisplay.gameObject) continue;
                child.SetActive(false);
                UnityEngine.Object.Destroy(child);
            }

            foreach (var label in clone.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                // Only labels that name cocaine are changed, so the section's other text stays as
                // cloned.
                if (IsDrugLabel(label.text))
                {
                    label.text = "Opioids";
                    label.color = LabelColor;
                }
            }
            foreach (var label in clone.GetComponentsInChildren<Text>(true))
            {
                if (IsDrugLabel(label.text))
                {
                    label.text = "Opioids";
                    label.color = LabelColor;
                }
            }

            // The section is added to the app's list so its entries can be routed here. It is
            // added before RefreshNoneDisplay so that the refresh sees the emptied entries.
            app.ProductTypeContainers.Add(bare);
            bare.RefreshNoneDisplay();
            Log.Msg("Added an Opioids section to the phone's Product Manager.");
        }

        private static bool IsDrugLabel(string text)
            => !string.IsNullOrEmpty(text)
               && (text.Contains("cocaine", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("coke", StringComparison.OrdinalIgnoreCase));
    }
}
