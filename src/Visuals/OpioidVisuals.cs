using System.Collections.Generic;
using S1API.Products;
using S1API.Rendering;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.UI.Items;
using NativeRegistry = Il2CppScheduleOne.Registry;

namespace OpioidMod.Visuals
{
    internal static class Looks
    {
        private const string Owner = "opioidmod"; // the mod folder; package ids must be lower-case ascii

        private static readonly System.Collections.Generic.List<(string Id, string Name, System.Func<UnityEngine.GameObject> Make)> PendingIcons = new();

        // the held and shelf models are objects the game keeps and shows again later, so their size
        // is fixed here once instead of on each showing
        private const float HeldMinSize = 0.20f;   // along each way round
        private const float ShelfMinSize = 0.12f;  // up and across

        // An icon is made by standing the model up in the world, drawing it, and turning that picture
        // into the item's picture. That only works once the game can draw, so icons are tried again
        // for a few minutes after launch. An icon that never gets made keeps the borrowed one, while
        // an item's held and shelf look is unaffected.
        private const float IconRetrySeconds = 3f;
        private const int IconRetries = 60;        // about three minutes
        private static float nextIconTry;
        private static int iconTriesLeft;

        // The space a jar's contents have to fit inside, measured against the jar's own glass.
        private static readonly VisualKit.JarInside JarInside = new VisualKit.JarInside(0.066f, 0.073f, 0.016f, 0.082f);
        private const float JarHalfWidth = 8.45f / 100f;
        private const float JarFloor = 0.5f / 100f;           // a jar's inside floor sits just above the glass base plate
        private const float CocaineBoxWidth = 20.55f / 100f;
        private const float CocaineBoxToFloor = 1.46f / 100f;

        /// <summary>Changes the entry's icon and its models held, on a shelf and on a station.</summary>
        /// <remarks>
        /// Any step that fails keeps the borrowed look, with a warning.
        /// </remarks>
        public static void ApplyIngredient(string id, string name, System.Func<UnityEngine.GameObject> makeModel, UnityEngine.Color stationTint)
        {
            var def = Native<StorableItemDefinition>(id);
            if (def == null) { Log.Warning($"{name}: item not found, keeping the borrowed look."); return; }

            Step(name, "item UI", () =>
            {
                var ui = def.CustomItemUI;
                // A quality slot on an item without quality would look for quality it doesn't
                // have, so the item falls back to the default slot.
                if (ui != null && ui.TryCast<QualityItemUI>() != null && def.TryCast<QualityItemDefinition>() == null)
                    def.CustomItemUI = null;
            });

            Step(name, "shelf model", () =>
            {
                var stored = def.StoredItem;
                if (stored == null) return;
                // The shelf model's material is remembered before copying so the new meshes can
                // borrow the game's shader.
                RememberMaterialFrom(stored.gameObject);
                var go = VisualKit.CopyPrefab(stored.gameObject, id + "_StoredItem");
                // A copy that couldn't take the new meshes is thrown away and the definition keeps
                // pointing at the game's own model.
                if (VisualKit.ReplaceMeshes(go, makeModel, ShelfMinSize)) def.StoredItem = go.GetComponent<StoredItem>();
                else UnityEngine.Object.Destroy(go);
            });

            Step(name, "held model", () =>
            {
                var eq = def.Equippable;
                if (eq == null) return;
                var go = VisualKit.CopyPrefab(eq.gameObject, id + "_Equippable");
                if (VisualKit.ReplaceMeshes(go, makeModel, HeldMinSize)) def.Equippable = go.GetComponent<Equippable>();
                else UnityEngine.Object.Destroy(go);
            });

            Step(name, "station colour", () =>
            {
                var si = def.StationItem;
                if (si == null) return;
                var go = VisualKit.CopyPrefab(si.gameObject, id + "_StationItem");
                VisualKit.Recolor(go, stationTint);
                def.StationItem = go.GetComponent<StationItem>();
            });

            // the icon is made after the model has been swapped, so it shows the finished thing
            PendingIcons.Add((id, name, makeModel));
        }

        /// <summary>Records an icon that should be made the first time the game allows it.</summary>
        public static void QueueIcon(string id, string name, System.Func<UnityEngine.GameObject> makeModel)
        {
            PendingIcons.Add((id, name, makeModel));
        }

        /// <summary>Makes every pending icon while the game can still draw one, noting them in case it can't.</summary>
        public static void TryMakeIcons() => TryMakeIcons(false);

        private static void TryMakeIcons(bool quick)
        {
            HashSet<string> done = new(System.StringComparer.OrdinalIgnoreCase);
            // Walked backwards so removing a finished entry doesn't skip the next one.
            for (int i = PendingIcons.Count - 1; i >= 0; i--)
            {
                var (id, name, makeModel) = PendingIcons[i];
                var def = Native<ItemDefinition>(id);
                // An id the registry no longer knows can never get an icon, so it is dropped
                // rather than retried.
                if (def == null) { PendingIcons.RemoveAt(i); continue; }

                bool cameraNotReady = false;
                GameObject model = null;
                try
                {
                    model = makeModel();
                    // Stood under the live root so the icon camera can see it; it is destroyed
                    // again whatever happens.
                    model.transform.SetParent(VisualKit.LiveRoot, false);
                    var shot = IconFactory.GenerateIconSprite(model.transform, 512, false, true, 0.82f);
                    if (shot != null)
                    {
                        def.Icon = shot;
                        PendingIcons.RemoveAt(i);
                        done.Add(id);
                        Log.Msg($"{name}: icon made.");
                    }
                    else
                    {
                        // nothing was drawn: the camera isn't ready yet
                        cameraNotReady = true;
                    }
                }
                catch (System.Exception e)
                {
                    Log.Warning($"{name}: icon failed, will retry. {e.Message}");
                }
                finally
                {
                    if (model != null) UnityEngine.Object.Destroy(model);
                }

                // On timed retries one blank shot means the camera isn't ready for any of them, so
                // the rest wait for the next try; a full pass keeps going.
                if (cameraNotReady && quick) break;
            }

            // Only slots for icons made in this pass are redrawn.
            if (done.Count > 0) RedrawSlots(done);
        }

        /// <summary>Starts the timed icon retries.</summary>
        public static void StartIconRetries()
        {
            // Each start resets to the full count, so calling it again gives another three
            // minutes.
            iconTriesLeft = IconRetries;
            nextIconTry = Time.unscaledTime + IconRetrySeconds;
        }

        public static void IconTick()
        {
            // Stops once every icon is made or the tries run out; the borrowed icons then stay.
            if (PendingIcons.Count == 0 || iconTriesLeft <= 0) return;
            // Unscaled time, so a paused game still counts down the retries.
            if (Time.unscaledTime < nextIconTry) return;
            nextIconTry = Time.unscaledTime + IconRetrySeconds;
            iconTriesLeft--;
            TryMakeIcons(true);
        }

        /// <summary>A slot created before its icon was changed keeps the borrowed picture, so show it the new one.</summary>
        private static void RedrawSlots(HashSet<string> ids)
        {
            try
            {
                int redrawn = 0;
                // includes slots that are switched off, which is most of them
                foreach (var ui in Resources.FindObjectsOfTypeAll<ItemUI>())
                {
                    if (ui == null || ui.Destroyed) continue;
                    var instance = ui.itemInstance;
                    // A slot with no item or whose item isn't one just redrawn is left alone.
                    var id = instance?.ID;
                    var image = ui.IconImg;
                    if (id == null || image == null || !ids.Contains(id)) continue;
                    // The item's own icon is read again, so it now points at the new picture.
                    image.sprite = instance.Icon;
                    redrawn++;
                }
                if (redrawn > 0) Log.Msg($"Icons: redrew {redrawn} item slot(s) that were showing a borrowed icon.");
            }
            catch (System.Exception e)
            {
                Log.Warning("Icons: couldn't redraw the item slots; moving an item still fixes its icon. " + e.Message);
            }

            // an opioid filter's button in Search is drawn once, from an icon that exists at that moment,
            // so one that turns up later needs the button pointed at the new one
            OpioidMod.Ui.FilterIcons.RedrawFilterButtons();
        }

        /// <summary>Gives a drug its own loose model and its own contents in each package.</summary>
        /// <remarks>
        /// The drug's own model is fitted into the space of cocaine's loose powder; if that can't be
        /// had, cocaine's powder is used recoloured. Baggies and jars get the drug's own model when it
        /// was made, bricks are always recoloured.
        /// </remarks>
        public static void RegisterDrug(string productId, string name, DrugLook look)
        {
            Color color = DrugModels.Main(look);

            // Set only when the whole own-model step succeeded; it decides the loose look and
            // whether baggies and jars get the drug's model.
            bool own = false;
            Step(name, "own model", () =>
            {
                var source = CocainePowderSource();
                if (source == null) { Log.Warning($"{name}: couldn't find cocaine's model to size ours by, using recoloured cocaine."); return; }
                var loose = LooseModel(productId, look, source);
                RegisterLoose(productId, loose);
                own = true;
            });
            // Recoloured cocaine is the fallback only when the drug's own loose model wasn't
            // registered.
            if (!own) Step(name, "loose powder", () => RegisterRecolouredCocaine(productId, name, color));

            foreach (var packaging in new[] { "baggie", "jar", "brick" })
            {
                Step(name, packaging + " contents", () =>
                {
                    // Bricks are always recoloured, even with an own model.
                    System.Action<UnityEngine.GameObject> fill = (own && packaging != "brick")
                        ? clone => FillPackage(clone, name, look, packaging)
                        : clone => VisualKit.Recolor(clone, color);

                    var profile = new ProductPackagingContentProfileBuilder()
                        .WithNativeFilledVisualScaffold(ProductPackagingVisualTemplate.SelectedProduct, fill)
                        .Build();
                    ProductPackagingContentProfileRegistry.Register(Owner, productId, packaging, profile);
                });
            }
        }

        /// <summary>Registers the loose product's shape, with an icon drawn from it.</summary>
        private static void RegisterLoose(string productId, UnityEngine.GameObject loose)
        {
            var profile = new ProductPresentationProfileBuilder()
                .WithLooseVisual(() => loose)
                .WithGeneratedIconFromLooseVisual(512, true, 0.82f)
                .Build();
            ProductPresentationProfileRegistry.RegisterForProduct(Owner, productId, profile);
        }

        /// <summary>The drug's own loose model, placed where the source sits and fitted into the
        /// source's measured box.</summary>
        private static UnityEngine.GameObject LooseModel(string productId, DrugLook look, UnityEngine.GameObject source)
        {
            // Cocaine's mesh box, in its own space, is the only size reference, so without meshes
            // nothing can be fitted.
            if (!VisualKit.MeshBounds(source.transform, source.transform, _ => false, out Bounds cocaine))
                throw new System.InvalidOperationException("cocaine's model has no meshes to size ours by");

            var root = new UnityEngine.GameObject(productId + "_Loose");
            root.transform.SetParent(VisualKit.LiveRoot, false);
            // The root copies cocaine's placement so the fitted model sits where cocaine's powder
            // would.
            root.transform.localPosition = source.transform.localPosition;
            root.transform.localRotation = source.transform.localRotation;
            root.transform.localScale = source.transform.localScale;
            var model = UnityEngine.Object.Instantiate(Prototype(look + ":loose", () => DrugModels.Loose(look)), root.transform, false);
            model.SetActive(true);
            FitLoose(model, look, cocaine);
            VisualKit.SetLayer(root, LayerOf(source));
            return root;
        }

        /// <summary>Scales a loose model to the box, up or down, in the box's own coordinates. Pills
        /// are sized by the heap they would form and stood on the box's floor.</summary>
        private static void FitLoose(UnityEngine.GameObject model, DrugLook look, Bounds box)
        {
            // Powders fill the whole box; only pills are sized by their heap.
            if (!DrugModels.IsPill(look)) { VisualKit.FitInto(model, box); return; }
            var ruler = Prototype(look + ":heap", () => DrugModels.Heap(look));
            if (!VisualKit.MeshBounds(ruler.transform, ruler.transform, _ => false, out Bounds heap)
                || !VisualKit.MeshBounds(model.transform, model.transform, _ => false, out Bounds own)
                || heap.size.x < 1e-5f || heap.size.y < 1e-5f || heap.size.z < 1e-5f)
            {
                VisualKit.FitInto(model, box);
                return;
            }
            // The smallest ratio on any axis, so the whole heap fits the box; a heap twice as tall
            // as the box but as wide gives 0.5.
            float factor = UnityEngine.Mathf.Min(box.size.x / heap.size.x, UnityEngine.Mathf.Min(box.size.y / heap.size.y, box.size.z / heap.size.z));
            model.transform.localRotation = UnityEngine.Quaternion.identity;
            model.transform.localScale = UnityEngine.Vector3.one * factor;
            // Centred across and in depth, but the model's lowest point is put on the box's floor
            // so pills rest rather than float in its middle.
            model.transform.localPosition = new UnityEngine.Vector3(
                box.center.x - own.center.x * factor,
                box.min.y - own.min.y * factor,
                box.center.z - own.center.z * factor);
        }

        // once per drug per packaging, so repeated fills don't repeat the same message
        private static readonly HashSet<string> LoggedFills = new();

        /// <summary>Replaces cocaine's contents in a package with this drug's own model and hides
        /// cocaine's.</summary>
        /// <remarks>
        /// In a jar the contents are made to fit inside the jar's glass; elsewhere the loose model is
        /// fitted into the space cocaine's contents took. A failure here falls back to recolouring.
        /// </remarks>
        private static void FillPackage(UnityEngine.GameObject clone, string name, DrugLook look, string packaging)
        {
            try
            {
                var renderers = new List<Renderer>();
                foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
                    if (r.TryCast<MeshRenderer>() != null || r.TryCast<SkinnedMeshRenderer>() != null)
                        renderers.Add(r);
                // With nothing measurable to replace, the drug's model couldn't be placed, so the
                // contents stay cocaine's, recoloured.
                if (renderers.Count == 0 || !VisualKit.MeshBounds(clone.transform, clone.transform, _ => false, out Bounds cocaine))
                {
                    VisualKit.Recolor(clone, DrugModels.Main(look));
                    return;
                }

                string scale = "";
                UnityEngine.GameObject contents;
                if (packaging == "jar")
                {
                    var (center, inside, inGlass) = JarSpace(clone, cocaine);
                    var size = new UnityEngine.Vector3(2f * inside.WallRadius, inside.Height, 2f * inside.WallRadius);
                    contents = UnityEngine.Object.Instantiate(
                        Prototype($"{look}:jar:{inside.WallRadius:0.0000}x{inside.Height:0.0000}", () => JarContents(name, look, size, inside)),
                        clone.transform, false);
                    contents.transform.localPosition = center;
                    contents.transform.localRotation = UnityEngine.Quaternion.identity;
                    contents.transform.localScale = UnityEngine.Vector3.one;
                    scale = inGlass
                        ? $", fitted inside the glass, {2f * inside.WallRadius:0.000} across"
                        : $", glass not found so fitted by cocaine's contents, {2f * inside.WallRadius:0.000} across";
                }
                else
                {
                    contents = UnityEngine.Object.Instantiate(Prototype(look + ":loose", () => DrugModels.Loose(look)), clone.transform, false);
                    FitLoose(contents, look, cocaine);
                }
                contents.name = "OpioidMod_Contents";
                contents.SetActive(true);
                // The first of cocaine's renderers gives the layer, so the new contents are drawn
                // by the same cameras as what they replace.
                VisualKit.SetLayer(contents, renderers[0].gameObject.layer);

                // the hiding is last: if anything above had failed, cocaine would have been left invisible
                // with nothing in its place, which is worse than the plain recolour it replaces
                foreach (var r in renderers)
                    r.enabled = false;
                if (LoggedFills.Add(name + ":" + packaging))
                    Log.Msg($"{name}: own model in the {packaging} (space {cocaine.size.x:0.000} x {cocaine.size.y:0.000} x {cocaine.size.z:0.000}{scale}).");
            }
            catch (System.Exception e)
            {
                if (LoggedFills.Add(name + ":" + packaging + ":failed"))
                    Log.Warning($"{name}: own model in the {packaging} failed, using recoloured cocaine. {e.Message}");
                // The fallback may fail on the same broken clone; it is swallowed so one bad
                // package never stops the game's fill.
                try { VisualKit.Recolor(clone, DrugModels.Main(look)); } catch { }
            }
        }

        /// <summary>Where the jar's contents stand and the inside of the jar they have to fit, both in
        /// <paramref name="clone"/>'s space, and whether the jar's glass was found.</summary>
        /// <remarks>
        /// With the glass measured the inside is scaled to it; without it, to cocaine's contents.
        /// </remarks>
        private static (UnityEngine.Vector3 Center, VisualKit.JarInside Inside, bool InGlass) JarSpace(UnityEngine.GameObject clone, Bounds cocaine)
        {
            var glass = JarGlass(clone.transform);
            if (glass != null
                && VisualKit.MeshBounds(glass, clone.transform, _ => false, out Bounds jar) && jar.size.x > 1e-4f && jar.size.z > 1e-4f)
            {
                // Half the narrower footprint side against the jar's own half width: a glass
                // measuring 0.169 across gives 0.0845 / 0.0845 = 1, so the inside stays as
                // measured; twice that glass doubles it.
                float glassFactor = UnityEngine.Mathf.Min(jar.size.x, jar.size.z) / 2f / JarHalfWidth;
                return (new UnityEngine.Vector3(jar.center.x, jar.min.y + JarFloor * glassFactor, jar.center.z), JarInside.Scaled(glassFactor), true);
            }
            // Without the glass, cocaine's contents stand in as the ruler: contents 0.411 wide
            // give 0.411 / 0.2055 = 2, and the floor then sits 0.0292 above their bottom.
            float factor = cocaine.size.x / CocaineBoxWidth;
            return (new UnityEngine.Vector3(cocaine.center.x, cocaine.min.y + CocaineBoxToFloor * factor, cocaine.center.z),
                JarInside.Scaled(factor), false);
        }

        /// <summary>The jar's own glass, outside the contents' layer.</summary>
        /// <remarks>
        /// A renderer named "Body" is taken at once; otherwise the first one with a glass material,
        /// skipping LOD copies.
        /// </remarks>
        private static UnityEngine.Transform JarGlass(UnityEngine.Transform clone)
        {
            // The clone is expected two levels under a layer object whose parent holds the jar;
            // the glass is looked for there, outside the layer that holds the contents.
            var layer = clone.parent != null ? clone.parent.parent : null;
            var source = layer != null ? layer.parent : null;
            if (layer == null || source == null) return null;
            UnityEngine.Transform byMaterial = null;
            foreach (var r in source.GetComponentsInChildren<Renderer>(true))
            {
                var t = r.transform;
                // Renderers under the contents' layer are cocaine's contents or ours, never the
                // glass.
                if (t.IsChildOf(layer)) continue;
                var obj = t.gameObject;
                if (obj.name == "Body") return t;
                Material material = r.sharedMaterial;
                // Only the first glass material counts, and a "Body" found later still wins over
                // it.
                if (byMaterial == null && material != null && !obj.name.Contains("LOD", System.StringComparison.OrdinalIgnoreCase)
                    && material.name.Contains("glass", System.StringComparison.OrdinalIgnoreCase))
                    byMaterial = t;
            }
            return byMaterial;
        }

        /// <summary>Makes the model and fits it inside the jar, checking the result — see <see cref="VisualKit.ContainInJar"/>.</summary>
        private static UnityEngine.GameObject JarContents(string name, DrugLook look, UnityEngine.Vector3 size, VisualKit.JarInside inside)
        {
            var model = DrugModels.Fill(look, size);
            float factor = VisualKit.ContainInJar(model, inside);
            // A negative factor means the fit couldn't measure the model; it is kept as built.
            if (factor < 0) Log.Warning(name + ": couldn't measure its jar contents, so they may poke through the glass.");
            else if (factor < 0.97f) Log.Msg($"{name}: jar contents made {factor:0.00}x as big to stay inside the glass.");
            return model;
        }

        private static readonly Dictionary<string, UnityEngine.GameObject> Prototypes = new();

        /// <summary>A builder's model, made once under the templates root and baked to a single mesh.</summary>
        /// <remarks>
        /// If baking fails the model keeps its parts.
        /// </remarks>
        private static UnityEngine.GameObject Prototype(string key, System.Func<UnityEngine.GameObject> make)
        {
            // A cached model destroyed elsewhere compares to null in Unity, so it is rebuilt.
            if (Prototypes.TryGetValue(key, out var existing) && existing != null) return existing;
            var built = make();
            built.transform.SetParent(VisualKit.TemplateRoot, false);
            UnityEngine.GameObject baked = null;
            try
            {
                baked = VisualKit.Bake(built, built.name);
            }
            catch (System.Exception e)
            {
                Log.Warning($"Couldn't merge {built.name} into one mesh, keeping its parts. {e.Message}");
            }
            // Without a baked copy the parts themselves become the prototype.
            var choice = built;
            if (baked != null)
            {
                baked.transform.SetParent(VisualKit.TemplateRoot, false);
                // The parts are dropped once the single-mesh copy exists, so only one stays under
                // the templates root.
                UnityEngine.Object.Destroy(built);
                choice = baked;
            }
            Prototypes[key] = choice;
            return choice;
        }

        /// <summary>The layer of the game's own model, so added models are drawn like it.</summary>
        private static int LayerOf(UnityEngine.GameObject go)
        {
            var r = go.GetComponentInChildren<Renderer>(true);
            return r != null ? r.gameObject.layer : go.layer;
        }

        /// <summary>The drug as cocaine's loose powder, recoloured.</summary>
        /// <remarks>
        /// A copy of cocaine's powder container is made under the live root, every renderer in it is
        /// switched on, and it is recoloured before being registered as the loose visual.
        /// </remarks>
        private static void RegisterRecolouredCocaine(string productId, string name, UnityEngine.Color powder)
        {
            var source = CocainePowderSource();
            if (source == null) { Log.Warning($"{name}: couldn't find cocaine's powder model, keeping the borrowed look."); return; }

            var clone = UnityEngine.Object.Instantiate(source, VisualKit.LiveRoot);
            clone.name = productId + "_Loose";
            clone.SetActive(true);
            // Renderers the game had hidden or switched off are turned on, so the copy always
            // shows powder.
            foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
            {
                r.gameObject.SetActive(true);
                r.enabled = true;
            }
            VisualKit.Recolor(clone, powder);

            RegisterLoose(productId, clone);
        }

        /// <summary>Cocaine's powder container, for copying: its own mesh and its own material, at
        /// whatever size the game gave it.</summary>
        private static UnityEngine.GameObject CocainePowderSource()
        {
            var cocaine = Native<ProductDefinition>("cocaine");
            if (cocaine == null) return null;
            // Tried in order: the shelf model first, then the held one; the first with a powder
            // container wins.
            foreach (var root in new[] { cocaine.StoredItem?.gameObject.transform, cocaine.Equippable?.gameObject.transform })
            {
                if (root == null) continue;
                var visuals = root.GetComponentInChildren<CocaineVisualsSetter>(true);
                var container = visuals?.VisualsContainer;
                if (container != null) { RememberMaterialFrom(container.gameObject); return container.gameObject; }
            }
            return null;
        }

        private static T Native<T>(string id) where T : Il2CppObjectBase
        {
            var def = NativeRegistry.GetItem(id);
            // Null both when the id is unknown and when the item isn't of type T.
            return def != null ? def.TryCast<T>() : null;
        }

        /// <summary>Remembers a game material, so other models can borrow its shader.</summary>
        private static void RememberMaterialFrom(UnityEngine.GameObject go)
        {
            var r = go.GetComponentInChildren<Renderer>(true);
            if (r != null) VisualKit.RememberGameMaterial(r.sharedMaterial);
        }

        private static void Step(string item, string what, System.Action action)
        {
            // A failing step only logs; the following steps still run.
            try { action(); }
            catch (System.Exception e) { Log.Warning($"{item}: {what} failed, keeping the borrowed look. {e.Message}"); }
        }

        public static readonly UnityEngine.Color MorphinePowder = DrugModels.MorphineCream;
        public static readonly UnityEngine.Color HeroinPowder = DrugModels.HeroinPowder;
    }

    /// <summary>Shared parts for the per-kind production machine rigs.</summary>
    /// <remarks>
    /// Each kind builds its rig from primitives, with lamps and bars that show the machine's state
    /// without any UI.
    /// </remarks>
    internal abstract class MachineRig
    {
        public readonly UnityEngine.GameObject Root;

        protected MachineRig(string name)
        {
            Root = new UnityEngine.GameObject(name);
        }

        /// <summary>Which program the watcher is showing this rig for, or null for the kind's idle.</summary>
        public string Program { get; set; }

        /// <summary>The product this machine is making.</summary>
        public string Output { get; set; }

        /// <summary>Scale applied to the rig over the prefab's size.</summary>
        public virtual float SizeBoost => 1f;

        readonly System.Collections.Generic.List<UnityEngine.Material> owned = new();

        /// <summary>A material the rig owns and throws away with it.</summary>
        protected UnityEngine.Material Own(UnityEngine.Material material)
        {
            owned.Add(material);
            return material;
        }

        /// <summary>Animates the rig: <paramref name="progress"/> in [0,1], <paramref name="state"/>
        /// naming the watcher's programs, <paramref name="stateTime"/> seconds since the state began.</summary>
        public abstract void Animate(MachineState state, float progress, float stateTime, float time, float dt);

        public void Destroy()
        {
            // Only materials passed through Own are destroyed; shared ones are left.
            foreach (var m in owned)
                if (m != null) UnityEngine.Object.Destroy(m);
            owned.Clear();
            if (Root != null) UnityEngine.Object.Destroy(Root);
        }

        protected static UnityEngine.GameObject Box(UnityEngine.Transform parent, UnityEngine.Material m,
            float x, float y, float z, float sx, float sy, float sz, UnityEngine.Vector3 euler = default)
        {
            return VisualKit.Part(parent, UnityEngine.PrimitiveType.Cube, m,
                new UnityEngine.Vector3(x, y, z), new UnityEngine.Vector3(sx, sy, sz), euler);
        }

        protected static UnityEngine.GameObject Column(UnityEngine.Transform parent, UnityEngine.Material m,
            float x, float y, float z, float d, float h)
        {
            return VisualKit.Part(parent, UnityEngine.PrimitiveType.Cylinder, m,
                new UnityEngine.Vector3(x, y + h / 2f, z), new UnityEngine.Vector3(d, h / 2f, d), default);
        }

        protected static UnityEngine.GameObject Disc(UnityEngine.Transform parent, UnityEngine.Material m,
            float x, float y, float z, float d, float thickness = 0.012f)
        {
            return VisualKit.Part(parent, UnityEngine.PrimitiveType.Cylinder, m,
                new UnityEngine.Vector3(x, y, z), new UnityEngine.Vector3(d, thickness / 2f, d),
                new UnityEngine.Vector3(90f, 0f, 0f));
        }

        protected static UnityEngine.GameObject Ball(UnityEngine.Transform parent, UnityEngine.Material m,
            float x, float y, float z, float d)
        {
            return VisualKit.Part(parent, UnityEngine.PrimitiveType.Sphere, m,
                new UnityEngine.Vector3(x, y, z), UnityEngine.Vector3.one * d, default);
        }

        protected static UnityEngine.Transform Group(UnityEngine.Transform parent, string name,
            UnityEngine.Vector3 position)
        {
            var go = new UnityEngine.GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            return go.transform;
        }

        protected static void NoShadows(UnityEngine.GameObject go)
        {
            foreach (var r in go.GetComponentsInChildren<UnityEngine.Renderer>(true))
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>Smoothstep, for easing indicator transitions.</summary>
        protected static float Ease(float t) =>
            t <= 0 ? 0 : t >= 1 ? 1 : t * t * (3f - 2f * t);

        /// <summary>1 on, 0 off, half a second apiece, at <paramref name="rate"/> per second.</summary>
        protected static bool Blink(float time, float rate) =>
            UnityEngine.Mathf.Repeat(time * rate, 1f) < 0.5f;
    }

    /// <summary>One indicator lamp: a glow the colour of its claim, dimmed when unlit.</summary>
    /// <remarks>
    /// Fades between the two rather than switching, so a blink reads as a pulse; caches the last
    /// level so the same colour isn't written twice.
    /// </remarks>
    internal sealed class Lamp
    {
        readonly UnityEngine.Material material;
        readonly UnityEngine.Color color;
        /// <summary>
        /// -1 is never a clamped level, so the first Set always writes.
        /// </summary>
        float shown = -1f;

        /// <summary>How dark the lamp's glass is when there's no power behind it.</summary>
        float off = 0.5f;

        public Lamp(UnityEngine.Material material, UnityEngine.Color color)
        {
            this.material = material;
            this.color = color;
            Set(0f);
        }

        /// <summary>The material behind the lamp.</summary>
        public UnityEngine.Material MaterialForPart => material;

        /// <summary>How dark the glass is when there's no power behind it.</summary>
        public float Off
        {
            set
            {
                off = value;
                // Resetting shown forces a rewrite at the same level with the new darkness.
                float level = UnityEngine.Mathf.Max(shown, 0f);
                shown = -1f;
                Set(level);
            }
        }

        public void Set(float level)
        {
            level = UnityEngine.Mathf.Clamp01(level);
            // Changes under 0.01 aren't written, to spare a material write each frame.
            if (UnityEngine.Mathf.Abs(level - shown) < 0.01f)
                return;
            shown = level;
            // Alpha is forced to 1 so dimming darkens the glass without making it see-through.
            var dark = color * off;
            dark.a = 1f;
            // Emission reaches 2.2 times the colour at full level, none when off.
            VisualKit.SetGlow(material, UnityEngine.Color.Lerp(dark, color, level), color * (level * 2.2f));
        }
    }

    /// <summary>Segmented progress bar made of lamps: the first N lit in the state's colour, the
    /// next blinking, the rest dark. Reads as a bar fill at a glance.</summary>
    internal sealed class LedBar
    {
        readonly Lamp[] segments;

        public LedBar(Lamp[] segments)
        {
            this.segments = segments;
            // Bar segments go darker when unlit than a single lamp's 0.5, so lit ones stand out.
            foreach (var s in segments) s.Off = 0.2f;
        }

        public int Count => segments.Length;

        /// <summary>Lit segments count up to the progress; the one after them blinks when waiting.</summary>
        public void ShowProgress(float progress, float time, bool blinkNext)
        {
            // The 0.001 keeps float error from losing a segment: 0.5 on 10 segments lights 5, and
            // 1 lights all.
            int lit = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.FloorToInt(progress * segments.Length + 0.001f), 0, segments.Length);
            for (int i = 0; i < segments.Length; i++)
            {
                float level = i < lit ? 1f
                    : i == lit && blinkNext ? (UnityEngine.Mathf.Repeat(time * 2f, 1f) < 0.5f ? 0.8f : 0.1f)
                    : 0f;
                segments[i].Set(level);
            }
        }

        /// <summary>A brighter segment bounces along the bar.</summary>
        public void Chase(float time)
        {
            int n = segments.Length;
            // The peak sweeps 0 to n-1 and back; each segment fades with its distance from it, and
            // a one-segment bar stays at 0.
            float p = UnityEngine.Mathf.PingPong(time * n * 1.6f, n - 1);
            for (int i = 0; i < n; i++)
                segments[i].Set(UnityEngine.Mathf.Clamp01(1f - UnityEngine.Mathf.Abs(i - p)));
        }

        /// <summary>Every segment at one level.</summary>
        public void All(float level)
        {
            foreach (var s in segments) s.Set(level);
        }
    }
}
