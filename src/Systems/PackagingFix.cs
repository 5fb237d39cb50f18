/*
 * For products whose visuals container name starts with "opioidmod", Prepare swaps the oversized
 * collider for the solid colliders of the product's other visuals containers and hides those
 * containers, then adds the product to a live list. Tick walks that list, drops destroyed products
 * and asks Assist whether each one has sat slowly, for AssistAfterSeconds, with its collider
 * centre inside an open package's trigger; if so, Assist calls PackProduct itself. Tick adds
 * Time.deltaTime, so it has to run every frame for the timer to count seconds. The logged set
 * keeps every message to one write per key.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Packaging;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.Product;
using UnityEngine;

namespace OpioidMod.Systems
{
    internal static class PackagingFix
    {
        /// <summary>
        /// Any frame that fails a check (inactive, outside, full or sealed package, too fast)
        /// resets the count to zero, so the time must be continuous.
        /// </summary>
        private const float AssistAfterSeconds = 0.4f;
        /// <summary>
        /// Products under a root with this name are never tracked, so the cached presentation
        /// copies are not packed.
        /// </summary>
        private const string S1ApiCacheRoot = "S1API_ProductPresentationCache";

        /// <summary>
        /// Set by the first exception from Assist and never cleared; after that Tick still prunes
        /// dead entries but assists no product.
        /// </summary>
        private static bool assistBroken;

        /// <summary>
        /// Inside holds the seconds accumulated while the product sits inside a package.
        /// </summary>
        private sealed class Tracked
        {
            public readonly FunctionalProduct Product;
            public readonly string Name;
            public float Inside;
            public Tracked(FunctionalProduct product, string name) { Product = product; Name = name; }
        }
        /// <summary>
        /// Entries leave only when the product is destroyed or counts as packed.
        /// </summary>
        private static readonly List<Tracked> live = new();
        /// <summary>
        /// HashSet.Add returns false for a key already present, which is what limits each message
        /// to once.
        /// </summary>
        private static readonly HashSet<string> logged = new();

        /// <summary>
        /// Returns null for any other product so it is left alone; "opioidmod_x_Loose" gives
        /// "opioidmod_x", and a name without "_Loose" is returned whole.
        /// </summary>
        private static string OurProduct(FunctionalProduct product)
        {
            var visuals = product.Visuals?.VisualsContainer;
            var name = visuals != null ? visuals.name : null;
            if (name == null || !name.StartsWith("opioidmod", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            var loose = name.IndexOf("_Loose", StringComparison.Ordinal);
            return loose > 0 ? name.Substring(0, loose) : name;
        }

        /// <summary>
        /// Can run several times for one product (Awake, then Initialize); Track ignores repeats
        /// and errors are logged only once.
        /// </summary>
        public static void Prepare(FunctionalProduct product)
        {
            if (product == null)
            {
                return;
            }
            try
            {
                var id = OurProduct(product);
                if (id == null)
                {
                    return;
                }
                var restored = RestoreCollider(product);
                // Logged once per product id, not once per instance.
                if (logged.Add("collider:" + id))
                {
                    Log.Msg(restored > 0
                        ? $"Packaging: {id} uses cocaine's collider ({restored}) instead of the oversized box."
                        : "Packaging: couldn't give " + id + " cocaine's collider; the packing safety net will handle it.");
                }
                Track(product, id);
            }
            catch (Exception ex)
            {
                if (logged.Add("prepare failed"))
                {
                    Log.Warning("Packaging: couldn't prepare a drug for packing: " + ex.Message);
                }
            }
        }

        // The game detects "this product is inside the package" with a physics
        // trigger covering the package outline, not with a visual list. Ours
        // use a deliberately oversized collider. Enable the colliders of the
        // other visuals containers (cocaine's) and switch off our own box.
        private static int RestoreCollider(FunctionalProduct product)
        {
            var visuals = product.Visuals;
            var ours = visuals?.VisualsContainer;
            if (visuals == null || ours == null)
            {
                return 0;
            }
            // Counts every solid collider enabled across all the other containers; our own
            // colliders go off only when this ends above zero, so the product is never left with
            // none.
            var restored = 0;
            foreach (var other in product.GetComponentsInChildren<ProductVisualsSetter>(true))
            {
                // The setter that owns our container is matched by Pointer and skipped.
                if (other == null || other.Pointer == visuals.Pointer)
                {
                    continue;
                }
                var theirs = other.VisualsContainer;
                // The product root and any container nested with ours are skipped, since changing
                // those would hide or alter our own visuals.
                if (theirs == null || theirs == product.transform || theirs == ours || ours.IsChildOf(theirs) || theirs.IsChildOf(ours))
                {
                    continue;
                }
                var wanted = 0;
                // Trigger colliders are not what the package detects, so only solid ones are
                // enabled and counted.
                foreach (var collider in theirs.GetComponentsInChildren<Collider>(true))
                {
                    if (collider.isTrigger)
                    {
                        continue;
                    }
                    collider.enabled = true;
                    wanted++;
                }
                // A container with no solid collider is left exactly as it was.
                if (wanted == 0)
                {
                    continue;
                }
                // The borrowed container stays in place only for its colliders, so its renderers
                // and LOD groups are switched off to keep it invisible.
                foreach (var renderer in theirs.GetComponentsInChildren<Renderer>(true))
                {
                    renderer.enabled = false;
                    renderer.forceRenderingOff = true;
                }
                foreach (var group in theirs.GetComponentsInChildren<LODGroup>(true))
                {
                    group.enabled = false;
                }
                // ProductVisualsSetter.Awake stops the renderers of any
                // container that isn't the active one in its group, but a
                // collider on a deactivated GameObject goes with it, which
                // would leave the package with nothing to hit.
                theirs.gameObject.SetActive(true);
                restored += wanted;
            }
            if (restored > 0)
            {
                foreach (var collider in ours.GetComponentsInChildren<Collider>(true))
                {
                    collider.enabled = false;
                }
            }
            return restored;
        }

        private static void Track(FunctionalProduct product, string id)
        {
            // The cache check comes first, so cached copies are never even compared against the
            // list.
            var root = product.transform.root;
            if (root != null && root.name == S1ApiCacheRoot)
            {
                return;
            }
            // Matches by Pointer, so the repeated Prepare calls for one instance add one entry.
            foreach (var other in live)
            {
                if (other.Product != null && other.Product.Pointer == product.Pointer)
                {
                    return;
                }
            }
            live.Add(new Tracked(product, id));
        }

        public static void Tick()
        {
            if (live.Count == 0)
            {
                return;
            }
            var dt = Time.deltaTime;
            // Runs backwards so RemoveAt(i) does not skip the next entry.
            for (var i = live.Count - 1; i >= 0; i--)
            {
                var t = live[i];
                var product = t.Product;
                // WasCollected covers wrappers whose native object has gone.
                if (product == null || product.WasCollected || product.gameObject == null)
                {
                    live.RemoveAt(i);
                    continue;
                }
                if (assistBroken)
                {
                    continue;
                }
                try
                {
                    // True means the product is packed or already parented to a package.
                    if (Assist(t, dt))
                    {
                        live.RemoveAt(i);
                    }
                }
                catch (Exception ex)
                {
                    assistBroken = true;
                    Log.Warning("Packaging safety net switched off after an error: " + ex.Message);
                }
            }
        }

        // If the dragged product is sitting inside a package's trigger but the
        // game didn't take it within AssistAfterSeconds, pack it ourselves. The
        // speed ceiling is twice the package's own contact limit.
        private static bool Assist(Tracked t, float dt)
        {
            var product = t.Product;
            // An inactive product cannot be inside anything, so the timer restarts.
            if (!product.gameObject.activeInHierarchy)
            {
                t.Inside = 0f;
                return false;
            }
            // Being parented under a package means the game's own trigger path already took it.
            if (product.GetComponentInParent<FunctionalPackaging>() != null)
            {
                // Handed off to the package through the game's own trigger path.
                return true;
            }
            var center = Centre(product);
            var package = PackagingAround(center);
            if (package == null)
            {
                t.Inside = 0f;
                return false;
            }
            if (package.PackedProducts != null && package.PackedProducts.Contains(product))
            {
                return true;
            }
            if (package.IsFull || package.IsSealed)
            {
                t.Inside = 0f;
                return false;
            }
            var rb = product.Rb;
            // A kinematic body, or one with no Rigidbody, counts as speed zero.
            var speed = rb != null && !rb.isKinematic ? rb.velocity.magnitude : 0f;
            // A contact limit of 0.1 gives max(0.1, 0.3) * 2 = 0.6; a limit of 0.5 gives 1.0.
            var maxVelocity = Mathf.Max(package.ProductContactMaxVelocity, 0.3f) * 2f;
            if (speed > maxVelocity)
            {
                t.Inside = 0f;
                return false;
            }
            // At 60 fps dt is about 0.0167, so about 24 calm frames in a row reach 0.4.
            t.Inside += dt;
            if (t.Inside < AssistAfterSeconds)
            {
                return false;
            }
            package.PackProduct(product);
            // Logged once per product id.
            if (logged.Add("assist:" + t.Name))
            {
                Log.Msg($"Packaging: the game didn't take {t.Name} from inside the {package.gameObject.name}, so the safety net packed it.");
            }
            return true;
        }

        // Centre of the product's own enabled (non trigger) colliders, in world
        // space, or the product's position when it has none.
        private static Vector3 Centre(FunctionalProduct product)
        {
            var found = false;
            var bounds = new Bounds();
            // Passing false leaves out colliders on inactive GameObjects; after RestoreCollider
            // this is usually the borrowed colliders.
            foreach (var collider in product.GetComponentsInChildren<Collider>(false))
            {
                if (!collider.enabled || collider.isTrigger)
                {
                    continue;
                }
                if (!found)
                {
                    // Starts from the first collider's bounds, because encapsulating into a
                    // default Bounds would stretch it to the world origin.
                    bounds = collider.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(collider.bounds);
                }
            }
            return found ? bounds.center : product.transform.position;
        }

        // Deliberately tiny sphere: only the product's middle counts as "inside".
        private static FunctionalPackaging PackagingAround(Vector3 point)
        {
            // Layer mask -1 covers every layer, and QueryTriggerInteraction.Collide is needed
            // because the package's inside is a trigger.
            foreach (var collider in Physics.OverlapSphere(point, 0.005f, -1, QueryTriggerInteraction.Collide))
            {
                if (collider == null || !collider.isTrigger || !collider.enabled)
                {
                    continue;
                }
                var name = collider.gameObject.name;
                // Lid triggers don't count as the inside of the package.
                if (name.StartsWith("Lid", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // The first trigger in the returned order that belongs to a package wins.
                var package = collider.GetComponentInParent<FunctionalPackaging>();
                if (package != null)
                {
                    return package;
                }
            }
            return null;
        }
    }
}
