// Stand-in for the game's plants (Il2CppScheduleOne.Growing): seeds, the plants they grow through their stages, and what a harvest gives.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.Growing
{
    /// <summary>A seed: the plant it grows and the vial the player sows it from.</summary>
    public class SeedDefinition : StorableItemDefinition
    {
        public Plant PlantPrefab { get; set; }
        public FunctionalSeed FunctionSeedPrefab { get; set; }
    }

    /// <summary>The seed vial in the player's hand while sowing.</summary>
    public class FunctionalSeed : MonoBehaviour
    {
    }

    /// <summary>One growth stage's model.</summary>
    public class PlantGrowthStage : MonoBehaviour
    {
    }

    /// <summary>A part of a plant that is picked at harvest, and the item it gives.</summary>
    public class PlantHarvestable : MonoBehaviour
    {
        public StorableItemDefinition Product { get; set; }
    }

    /// <summary>A growing plant: it moves through its stages as it grows, and gives its harvest when done.</summary>
    public class Plant : MonoBehaviour
    {
        public SeedDefinition SeedDefinition { get; set; }
        public string HarvestTarget { get; set; } = "leaves";
        public Il2CppReferenceArray<PlantGrowthStage> GrowthStages { get; set; } = new(0);
        public int GrowthTime { get; set; } = 48;

        /// <summary>From 0 (just sown) to 1 (ready to harvest).</summary>
        public float NormalizedGrowthProgress { get; set; }
        public EQuality QualityLevel { get; set; } = EQuality.Standard;

        /// <summary>Grows by a number of game minutes, at a rate (the pot's factor); shows the stage reached.</summary>
        public void MinPass(int minutes, float rate = 1f)
        {
            NormalizedGrowthProgress = Mathf.Clamp01(NormalizedGrowthProgress + minutes * rate / (GrowthTime * 60f));
            int shown = GrowthStages.Length == 0 ? -1 : Mathf.Min(GrowthStages.Length - 1, Mathf.FloorToInt(NormalizedGrowthProgress * GrowthStages.Length));
            for (int i = 0; i < GrowthStages.Length; i++)
            {
                GrowthStages[i]?.gameObject.SetActive(i == shown);
            }
        }

        /// <summary>What harvesting gives: the first harvestable's product, at the plant's quality.</summary>
        public virtual ItemInstance GetHarvestedProduct(int quantity = 1)
        {
            var product = GetComponentInChildren<PlantHarvestable>(true)?.Product;
            var made = product?.GetDefaultInstance(quantity);
            if (made is QualityItemInstance quality)
            {
                quality.Quality = QualityLevel;
            }

            return made;
        }
    }

    /// <summary>The coca plant: harvested at its single harvestable, for coca leaves.</summary>
    public class CocaPlant : Plant
    {
        public PlantHarvestable Harvestable { get; set; }

        public override ItemInstance GetHarvestedProduct(int quantity = 1)
        {
            var made = Harvestable?.Product?.GetDefaultInstance(quantity);
            if (made is QualityItemInstance quality)
            {
                quality.Quality = QualityLevel;
            }

            return made ?? base.GetHarvestedProduct(quantity);
        }
    }
}
