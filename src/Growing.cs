using System;
using UnityEngine;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using OpioidMod.Visuals;

namespace OpioidMod
{
    /// <summary>
    /// The seed, and the plant that grows from it.
    ///
    /// The seed is a copy of the base game's coca seed, with its own recoloured vial,
    /// shelf and held models. The plant is the coca plant, copied, with its leaves on
    /// every growth stage rebuilt as opium poppies (see Visuals.VisualKit.StripMeshes and
    /// Models.PoppyPlant) and its harvest points turned into poppy pods that pay out
    /// Opium Poppy.
    /// </summary>
    internal static class Growing
    {
        private const string SeedId = "opioidmod_poppyseed";

        /// <summary>The tint given to the seed's vial models.</summary>
        private static readonly Color VialTint = new Color(0.95f, 0.55f, 0.55f);

        private static bool done;
        private static SeedDefinition registered;
        private static bool iconQueued;

        /// <summary>
        /// Runs on every pre-load. The first call builds the seed, and later calls only make sure
        /// the registry still holds it, so the copy is never made twice.
        /// </summary>
        public static void RegisterSeed()
        {
            if (done)
            {
                // A new load can start without the seed in the registry; put the one made
                // earlier back so saved seeds and plants find it again.
                if (registered != null && !Registry.ItemExists(SeedId))
                {
                    Singleton<Registry>.Instance.AddToRegistry(registered);
                    Log.Msg($"Opium Poppy Seeds ({SeedId}) put back in the registry for this load.");
                }
                return;
            }
            // The seed is already in the registry, for example when the mod reloads inside one
            // session. That entry is adopted instead of being built again.
            if (Registry.ItemExists(SeedId))
            {
                registered = Registry.GetItem(SeedId)?.TryCast<SeedDefinition>();
                done = true;
                return;
            }

            // Both lookups throw rather than return. Without the coca seed or the Opium Poppy crop
            // there is nothing to copy or pay out, and done stays false so the next load tries
            // again.
            var coca = Registry.GetItem("cocaseed")?.TryCast<SeedDefinition>();
            if (coca == null)
                throw new InvalidOperationException("The base-game seed 'cocaseed' is not available yet.");
            var poppy = Registry.GetItem("opioidmod_opiumpoppy")?.TryCast<StorableItemDefinition>();
            if (poppy == null)
                throw new InvalidOperationException("Opium Poppy wasn't registered, so its seed was skipped.");

            // Start from a copy of the coca seed.
            var seed = Object.Instantiate(coca);
            seed.ID = SeedId;
            seed.Name = "Opium Poppy Seeds";
            seed.Description = $"Plant in a pot like any other seed. Loves the cold: grows up to {PoppyClimate.Peak:0.#}x faster near an AC on Cooling, and slows to a crawl in the heat. Harvest the ripe pods for the Botanical Processor.";
            seed.BasePurchasePrice = Cfg.Price(Cfg.PoppySeedPrice, 25f, 999f);
            seed.RequiresLevelToPurchase = false;
            // The Unity object name is set to the ID as well. Ours() relies on names that start
            // with SeedId to tell our models from the coca seed's.
            seed.name = SeedId;
            // HideAndDontSave keeps the copied definition out of the scene and stops it being
            // unloaded between scenes. The same object can then be put back on each later load.
            seed.hideFlags = HideFlags.HideAndDontSave;

            try
            {
                // If the plant can't be built, the seed keeps the coca plant prefab. Its harvest
                // still pays out whatever that prefab's harvestables give.
                var plant = MakePlant(coca, seed, poppy);
                if (plant != null) seed.PlantPrefab = plant;
            }
            catch (Exception e)
            {
                Log.Warning($"Poppy plant: {e.Message}. Seeds will grow coca-looking plants that still give Opium Poppy.");
            }

            // Sown, the seed shows as its own recoloured vial; if that fails it keeps the coca vial.
            try
            {
                var vial = coca.FunctionSeedPrefab;
                if (vial != null)
                {
                    var copy = VisualKit.CopyPrefab(vial.gameObject, SeedId + "_FunctionalSeed");
                    VisualKit.Recolor(copy, VialTint);
                    seed.FunctionSeedPrefab = copy.GetComponent<FunctionalSeed>();
                }
            }
            catch (Exception e)
            {
                Log.Warning($"Poppy seed vial: {e.Message}");
            }

            // The seed is registered before the models are rebound, and registered is set at once,
            // so a failure further down still leaves a seed the next load can restore.
            Singleton<Registry>.Instance.AddToRegistry(seed);
            registered = seed;
            UseVialLook(coca, seed);
            // This has to run after UseVialLook, because it works on whichever held model
            // UseVialLook left on the seed.
            BindHeldSeed(coca, seed);
            S1API.Console.ConsoleItemAliases.Register("poppyseed", SeedId);
            Log.Msg($"Registered Opium Poppy Seeds ({SeedId}).");
            done = true;
        }

        /// <summary>
        /// The seed's shelf and held models: copies of the coca seed's, tinted with the
        /// vial's colour.
        /// </summary>
        private static void UseVialLook(SeedDefinition template, SeedDefinition seed)
        {
            try
            {
                var bag = template.StoredItem;
                if (bag != null)
                {
                    var copy = VisualKit.CopyPrefab(bag.gameObject, SeedId + "_StoredItem");
                    VisualKit.Recolor(copy, VialTint);
                    seed.StoredItem = copy.GetComponent<Il2CppScheduleOne.Storage.StoredItem>();
                }
            }
            catch (Exception e)
            {
                Log.Warning($"Poppy seed shelf model: {e.Message}");
            }

            try
            {
                var held = template.Equippable;
                if (held != null)
                {
                    var copy = VisualKit.CopyPrefab(held.gameObject, SeedId + "_Equippable");
                    VisualKit.Recolor(copy, VialTint);
                    seed.Equippable = copy.GetComponent<Equippable>();
                }
            }
            catch (Exception e)
            {
                Log.Warning($"Poppy seed held model: {e.Message}");
            }
        }

        /// <summary>
        /// Second half of making the seed, once a save has loaded: putting the seed's
        /// label on our models and queuing the seed's icon.
        /// </summary>
        public static void FinishLook()
        {
            var seed = Registry.GetItem(SeedId)?.TryCast<SeedDefinition>();
            if (seed == null) return;
            Relabel(seed.FunctionSeedPrefab?.gameObject, "sowing vial");
            Relabel(seed.Equippable?.gameObject, "held vial");
            Relabel(seed.StoredItem?.gameObject, "shelf vial");

            // The model labels are reapplied on every load, but the icon is queued only once per
            // session.
            if (iconQueued) return;
            // The shelf model is tried first, then the held model. The coca seed's own models
            // never qualify.
            var source = Ours(seed.StoredItem?.gameObject) ?? Ours(seed.Equippable?.gameObject);
            if (source == null) return;
            iconQueued = true;
            Looks.QueueIcon(SeedId, "Opium Poppy Seeds", () => VisualKit.VisualCopy(source, "OpioidMod_PoppySeedVial_Icon"));
        }

        private static void Relabel(GameObject target, string what)
        {
            var ours = Ours(target);
            if (ours != null) SeedLabel.Apply(ours, what);
        }

        /// <summary>
        /// The model if it's one of ours (named "opioidmod_poppyseed..."), or null. The coca
        /// seed's own models must not be labelled or used for the icon.
        /// </summary>
        private static GameObject Ours(GameObject target)
            => target != null && target.name.StartsWith(SeedId, StringComparison.Ordinal) ? target : null;

        /// <summary>
        /// The seed worn on the player: its own copy of the coca seed's held model, and the
        /// game's seed-holding script pointed at the poppy seed instead of cocaseed, so sowing
        /// with it plants a poppy. A held pickup with no such script is said so; the coca seed's
        /// own script would keep planting cocaseed, which would be worse than no held pickup.
        /// </summary>
        private static void BindHeldSeed(SeedDefinition template, SeedDefinition seed)
        {
            try
            {
                var held = seed.Equippable;
                if (held == null)
                {
                    Log.Warning("Poppy seed: it has no held version, so it can't be sown.");
                    return;
                }
                // Their own copy of the model, so the coca seed's pickup script isn't
                // changed by way of a shared prefab.
                if (template.Equippable != null && held.Pointer == template.Equippable.Pointer)
                {
                    held = VisualKit.CopyPrefab(held.gameObject, SeedId + "_Equippable").GetComponent<Equippable>();
                    seed.Equippable = held;
                }
                var script = held.gameObject.GetComponent<Equippable_Seed>();
                if (script == null)
                {
                    Log.Warning("Poppy seed: the held seed has no sowing script, so it would plant coca.");
                    return;
                }
                // Without this, sowing from the held seed would keep planting the coca seed.
                script.Seed = seed;
            }
            catch (Exception e)
            {
                Log.Warning($"Poppy seed: couldn't point the held seed at poppies ({e.Message}), so it would plant coca.");
            }
        }

        /// <summary>The coca seed's plant, copied, with its leaves on each stage rebuilt as poppies and its harvest points turned into pods that pay out opium poppies.</summary>
        private static Plant MakePlant(SeedDefinition template, SeedDefinition seed, StorableItemDefinition crop)
        {
            var source = template.PlantPrefab;
            if (source == null) return null;

            var copy = VisualKit.CopyPrefab(source.gameObject, "OpioidMod_PoppyPlant");
            var plant = copy.GetComponent<Plant>();
            plant.SeedDefinition = seed;
            // Every harvest point is retargeted before any stage is stripped. The strip filter
            // below needs the full list to keep the points' own meshes.
            plant.HarvestTarget = "pods";
            PlantHarvestable[] harvestables = copy.GetComponentsInChildren<PlantHarvestable>(true);
            foreach (var harvestable in harvestables)
                harvestable.Product = crop;
            var coca = plant.TryCast<CocaPlant>();
            // A CocaPlant tracks a single harvestable, so the first point stands in for it.
            if (coca != null && harvestables.Length > 0) coca.Harvestable = harvestables[0];

            var stages = plant.GrowthStages;
            int stageCount = stages?.Length ?? 0;
            int rebuilt = 0;
            bool havePoint = false;
            Vector3 basePoint = Vector3.zero;
            float plantHeight = 0f;
            // Stages that are null or have nothing to strip are skipped. They keep their coca look
            // and don't count as rebuilt.
            for (int i = 0; i < stageCount; i++)
            {
                var stage = stages[i];
                if (stage == null) continue;
                // The stage's coca leaves come off (the harvest points' own parts stay), and a
                // poppy model fitted to the space they took goes in their place.
                if (!VisualKit.StripMeshes(stage.transform,
                        t => { foreach (var h in harvestables) if (t.IsChildOf(h.transform)) return true; return false; },
                        out var space)) continue;
                bool tip = i == stageCount - 1;
                // Growth runs from 0 at the first stage to 1 at the last. With 4 stages, stage 2
                // gets 2/3. A single stage is treated as fully grown.
                var model = Models.PoppyPlant(stageCount <= 1 ? 1f : (float)i / (stageCount - 1), tip);
                model.transform.SetParent(stage.transform, false);
                VisualKit.FitInto(model, space);
                // The last stage is the grown plant: its pods come from the harvest points,
                // and its base and height place them.
                if (tip)
                {
                    // On the grown plant, the model's own stalks and pods come off, since each
                    // harvest point gets a pod of its own below.
                    Models.RemoveStalksAndPods(model);
                    basePoint = stage.transform.TransformPoint(
                        new Vector3(space.center.x, space.min.y, space.center.z));
                    plantHeight = stage.transform.TransformVector(
                        new Vector3(0f, space.size.y, 0f)).magnitude;
                    // Pods are only placed once the last stage gives a height above zero. If it
                    // doesn't, every harvest point keeps its coca leaf.
                    havePoint = plantHeight > 0.0001f;
                }
                Merged(model);
                rebuilt++;
            }
            if (rebuilt == 0)
                Log.Warning("Poppy plant: the coca plant had no growth stages to replace, so it keeps the coca look.");

            int pods = 0;
            // Each pod is made on its own, so one failure leaves only that point as a coca leaf.
            for (int i = 0; havePoint && i < harvestables.Length; i++)
            {
                try
                {
                    if (MakeHarvestPod(harvestables[i], basePoint, plantHeight, i)) pods++;
                }
                catch (Exception e)
                {
                    Log.Warning($"Poppy plant: harvest point {i} keeps its coca leaf ({e.Message}).");
                }
            }
            if (harvestables.Length > 0 && pods < harvestables.Length)
                Log.Warning($"Poppy plant: {pods} of {harvestables.Length} harvest points became pods; the rest keep the coca leaf.");

            return plant;
        }

        /// <summary>
        /// The model with its parts welded into one mesh per material (Visuals.VisualKit.Bake),
        /// laid out exactly like what it replaces; the model stays as it is if that fails.
        /// </summary>
        private static GameObject Merged(GameObject model)
        {
            try
            {
                var baked = VisualKit.Bake(model, model.name);
                if (baked == null) return model;
                var t = model.transform;
                var bt = baked.transform;
                bt.SetParent(t.parent, false);
                bt.localPosition = t.localPosition;
                bt.localRotation = t.localRotation;
                bt.localScale = t.localScale;
                baked.layer = model.layer;
                // The baked copy has already taken over the parent and transform, so the original
                // can be destroyed at once.
                Object.DestroyImmediate(model);
                return baked;
            }
            catch (Exception e)
            {
                Log.Warning($"Poppy plant: couldn't merge {model.name} into one mesh, keeping its parts ({e.Message}).");
                return model;
            }
        }

        /// <summary>
        /// A pod on a stalk from near the plant's base out to the harvest point's zone,
        /// replacing the point's coca leaf; the zone's box is moved onto the pod's head.
        /// False if the zone sits right on the stalk's start.
        /// </summary>
        private static bool MakeHarvestPod(PlantHarvestable harvestable, Vector3 basePoint,
            float plantHeight, int index)
        {
            var box = harvestable.GetComponentInChildren<BoxCollider>(true);
            Vector3 worldCenter = box != null
                ? box.transform.TransformPoint(box.center)
                : harvestable.transform.position;

            var render = harvestable.GetComponentInChildren<Renderer>(true);
            int layer = render != null
                ? render.gameObject.layer
                : harvestable.gameObject.layer;

            // Each stalk starts a little out from the base, spread round by the golden angle.
            float angle = index * 137.5f * Mathf.Deg2Rad;
            // The golden angle spreads the stalks evenly around the base without lining them up.
            // Point 0 sits at 0°, point 1 at 137.5° and point 2 at 275°, each 6% of the plant's
            // height out from the centre.
            Vector3 start = basePoint + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (plantHeight * 0.06f);
            Vector3 toZone = worldCenter - start;
            float distance = toZone.magnitude;
            // If the zone sits on the stalk's start, there is no direction to point the stalk, and
            // the division below would be by zero.
            if (distance < 0.0001f) return false;

            float podSize = plantHeight * 0.13f;
            // Dividing by 0.41 sizes the model so its pod comes out at 13% of the plant's height.
            // With a height of 2, podSize is 0.26 and scale is about 0.634.
            float scale = podSize / 0.41f;
            // The stalk's length is in model units. The model adds 0.2 beyond the stalk, so that
            // much is taken off to put the pod's head on the zone. It never goes below 0.1.
            float length = Mathf.Max(0.1f, distance / scale - 0.2f);
            var pod = Merged(Models.HarvestPod(length, index % 2 == 1));
            pod.transform.position = start;
            pod.transform.rotation = Quaternion.FromToRotation(Vector3.up, toZone / distance);
            pod.transform.localScale = Vector3.one * scale;
            // worldPositionStays keeps the world placement set above when the pod is parented.
            pod.transform.SetParent(harvestable.transform, true);
            VisualKit.SetLayer(pod, layer);

            // Every mesh on the harvest point comes off except the new pod.
            VisualKit.StripMeshes(harvestable.transform, t => t.IsChildOf(pod.transform), out _);

            if (box != null)
            {
                // The same head position as the pod: start, plus the stalk's length plus 0.2,
                // times scale, along the stalk.
                Vector3 head = start + toZone / distance * ((length + 0.2f) * scale);
                var boxTransform = box.transform;
                Vector3 lossy = boxTransform.lossyScale;
                float side = podSize * 1.4f;
                box.center = boxTransform.InverseTransformPoint(head);
                // The box is 1.4 times the pod's size in world units. Dividing by lossyScale turns
                // that into local size, with a floor on each axis so a zero scale can't divide by
                // zero.
                box.size = new Vector3(
                    side / Mathf.Max(0.0001f, Mathf.Abs(lossy.x)),
                    side / Mathf.Max(0.0001f, Mathf.Abs(lossy.y)),
                    side / Mathf.Max(0.0001f, Mathf.Abs(lossy.z)));
            }
            return true;
        }
    }
}
