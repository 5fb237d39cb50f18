using System;
using System.Collections.Generic;
using Il2CppFishNet;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Leveling;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.UI.Management;
using Il2CppScheduleOne.UI.Stations;
using S1API.Leveling;
using UnityEngine;
using UnityEngine.UI;
using OpioidMod.Systems;
using OpioidMod.Visuals;

namespace OpioidMod.Machines;

// The machines. Each one is a station the game builds, saves and loads by its
// ItemDefinition; each is a template clone with its own StationItem and a model
// made of game parts (VisualKit). Adding a machine places the catalogue entry,
// makes a template, registers the item and its StationItem, and adds the
// wiring - all game-side, so multiplayer, saving and the built-in UI just work.
internal static class Machines
{
    public static readonly MachineType BotanicalProcessor = new MachineType(
        "opioidmod_botanicalprocessor", "Botanical Processor",
        "Extracts a botanical batch from Opium Poppy and Botanical Processing Agent. Load it, "
        + "choose the program, press Begin. Ingredients from Doc.",
        () => Cfg.MachinePrice(Cfg.BotanicalProcessorPrice, 1500f),
        () => new BotanicalProcessorRig(), "opioidmod:extract-processor").RunBy(Operator.Botanist);

    public static readonly MachineType FinishingStation = new(
        "opioidmod_finishingstation", "Pharmaceutical Finishing Station",
        "Dries and finishes a batch under heat lamps: Botanical Extract into morphine, Refined "
        + "Batch into heroin. Also purifies: unpackaged product plus a Purifying Agent comes out "
        + "one quality tier higher.",
        () => Cfg.MachinePrice(Cfg.FinishingStationPrice, 1200f),
        () => new FinishingStationRig(),
        "opioidmod:morphine-finishing", "opioidmod:heroin-finishing",
        "opioidmod:purify-morphine", "opioidmod:purify-heroin",
        "opioidmod:purify-oxycodone", "opioidmod:purify-percocet", "opioidmod:purify-fentanyl",
        "opioidmod:purify-lacedheroin");

    public static readonly MachineType IndustrialRefinery = new MachineType(
        "opioidmod_industrialrefinery", "Industrial Refinery",
        "Refines 5 unpackaged morphine with a Refinery Processing Agent into a Refined Batch. "
        + "Finish it at the Finishing Station.",
        () => Cfg.MachinePrice("IndustrialRefineryPrice", 3500f),
        () => IndustrialRefineryRig.Make(),
        "opioidmod:refined-refinery").WithRank("HeroinLineRank", Rank.Bagman);

    public static readonly MachineType PharmaMixer = new MachineType(
        "opioidmod_pharmamixer", "Pharmaceutical Mixer",
        "Blends Pharmaceutical Base and Tablet Filler into a Tablet Blend for the Tablet Press.",
        () => Cfg.MachinePrice("PharmaMixerPrice", 2000f),
        () => new PharmaMixerRig(), "opioidmod:blend-mixer").WithRank("OxyLineRank", Rank.Enforcer);

    private const string PressDescription =
        "A rotary press: turns a Tablet Blend into a batch of Oxycodone Tablets.";

    public static readonly MachineType TabletPress1 = new MachineType(
        "opioidmod_tabletpress1", "Tablet Press", PressDescription,
        () => Cfg.MachinePrice("TabletPressPrice", 5000f), () => TabletPressRig.Make(),
        "opioidmod:oxy-press1").WithRank("OxyLineRank", Rank.Enforcer).RunBy(Operator.Handler);

    public static readonly MachineType TabletPress2 = new MachineType(
        "opioidmod_tabletpress2", "Tablet Press", PressDescription,
        () => Cfg.MachinePrice("TabletPressPrice", 5000f), () => TabletPressRig.Make(),
        "opioidmod:oxy-press1").WithRank("OxyLineRank", Rank.Enforcer).Retired().RunBy(Operator.Handler);

    public static readonly MachineType TabletPress3 = new MachineType(
        "opioidmod_tabletpress3", "Tablet Press", PressDescription,
        () => Cfg.MachinePrice("TabletPressPrice", 5000f), () => TabletPressRig.Make(),
        "opioidmod:oxy-press1").WithRank("OxyLineRank", Rank.Enforcer).Retired().RunBy(Operator.Handler);

    public static readonly MachineType CombinationMachine = new MachineType(
        "opioidmod_combinationmachine", "Combination Formulation Machine",
        "Programmable formulation. Percocet: 4 unpackaged Oxycodone Tablets + Acetaminophen. "
        + "Laced Heroin: 4 heroin + 1 fentanyl.",
        () => Cfg.MachinePrice("CombinationMachinePrice", 4000f), () => CombinationRig.Make(),
        "opioidmod:percocet-combination", "opioidmod:lacedheroin-combination")
        .WithRank("PercocetLineRank", Rank.ShotCaller);

    public static readonly MachineType IndustrialLab = new MachineType(
        "opioidmod_industriallab", "Industrial Laboratory",
        "A sealed, automated laboratory. Runs the fentanyl program from Synthetic Feedstock and "
        + "a Synthetic Processing Agent.",
        () => Cfg.MachinePrice("IndustrialLabPrice", 15000f), () => IndustrialLabRig.Make(),
        "opioidmod:fentanyl-lab").WithRank("FentanylLineRank", Rank.BlockBoss);

    public static readonly MachineType[] All =
    {
        BotanicalProcessor, FinishingStation, IndustrialRefinery,
        PharmaMixer, TabletPress1, TabletPress2, TabletPress3,
        CombinationMachine, IndustrialLab,
    };

    private static readonly Dictionary<string, MachineType> ById = new(StringComparer.OrdinalIgnoreCase);

    // Every recipe any machine runs; the stock stations don't offer these.
    private static readonly HashSet<string> MachineRecipeIds = new(StringComparer.OrdinalIgnoreCase);

    static Machines()
    {
        foreach (var c in All)
        {
            ById[c.Id] = c;
            MachineRecipeIds.UnionWith(c.RecipeIds);
        }

        // Retired presses still advertise oxy-press1 only, so these two ids are added by hand;
        // that keeps stock stations from offering them even though no machine in All lists them.
        MachineRecipeIds.Add("opioidmod:oxy-press2");
        MachineRecipeIds.Add("opioidmod:oxy-press3");
    }

    private static bool registered;
    private static float frontYaw;               // which way the station's model faces
    private const float FrontOverhang = 0.15f;   // machines stick out in front too
    private const float BaseSize = 1.25f;
    private const float MaxHeight = 2.4f;

    public static bool TryGetType(ChemistryStation station, out MachineType type)
    {
        type = null;
        if (station == null) return false;
        string id = null;
        // Reading the definition through interop can throw on a half-built or destroyed station;
        // that case counts as "not a machine" rather than failing the caller.
        try { id = station.ItemInstance?.Definition?.ID; } catch { }
        return id != null && ById.TryGetValue(id, out type);
    }

    // ---------------- Model placement ----------------
    private static void LearnFront(BuildableItemDefinition template)
    {
        try
        {
            var cs = template.BuiltItem?.TryCast<ChemistryStation>();
            var pos = cs?.CameraPosition_Default;
            if (cs == null || pos == null) return;
            var local = cs.transform.InverseTransformPoint(pos.position);
            // Snaps the default camera position to the nearest of four directions in the station's
            // local space. Example: a camera at local (0.3, 1, -1.2) has |z| > |x| and z < 0, so
            // the model turns 180 degrees.
            frontYaw = Mathf.Abs(local.x) > Mathf.Abs(local.z)
                ? (local.x > 0 ? 90f : -90f)
                : (local.z > 0 ? 0f : 180f);
        }
        catch (Exception ex) { Log.Warning("Couldn't work out which way the chemistry station faces; "
            + "machine models may face the wrong way. " + ex.Message); }
    }

    // Puts the model over the station's footprint (turned to its front), prefab parent
    // left untouched. Station geometry arrives as BoxColliders named "Bounds"; where a
    // station declares none, the model goes under its visible meshes instead.
    public static Transform Place(Transform target, MachineRig rig, Func<Transform, bool> skip)
    {
        var holder = new GameObject("OpioidMod_MachineModel");
        holder.transform.SetParent(target, false);
        // The holder takes the yaw so the footprint and mesh bounds below are measured in the
        // turned space, and the model is fitted along the station's front.
        holder.transform.localRotation = Quaternion.Euler(0f, frontYaw, 0f);

        if (TryFootprint(target, holder.transform, out var b))
        {
            // Only depth grows: a 1 x 1 x 1 footprint becomes 1 x 1 x 1.15 so the model may reach
            // past the collider in front, while FitFootprint still gets the unextended b.min.z.
            var withFront = new Bounds(b.center,
                new Vector3(b.size.x, b.size.y, b.size.z + FrontOverhang));
            rig.Root.transform.SetParent(holder.transform, false);
            // The MachineSize setting is passed with bounds 0.5 and 2, on top of the rig's own
            // SizeBoost; at the default 1 and a boost of 1 the base size stays 1.25.
            VisualKit.FitFootprint(rig.Root, withFront, BaseSize * rig.SizeBoost
                * Cfg.Number("MachineSize", 1f, 0.5f, 2f), b.min.z, MaxHeight);
            return holder.transform;
        }

        if (!VisualKit.MeshBounds(target, holder.transform,
            tr => tr.IsChildOf(holder.transform) || skip(tr), out var bounds))
        {
            // With neither a footprint nor visible meshes there is nothing to fit to; the empty
            // holder is removed and callers get null.
            UnityEngine.Object.Destroy(holder);
            return null;
        }
        rig.Root.transform.SetParent(holder.transform, false);
        VisualKit.FitInto(rig.Root, bounds);
        return holder.transform;
    }

    // Bounds of the station's first "Bounds" box collider, in the holder's space.
    // A box narrower than 0.2 in either direction counts as no footprint; where a
    // station declares none the mesh scan handles it.
    private static bool TryFootprint(Transform station, Transform holder, out Bounds footprint)
    {
        footprint = default;
        foreach (var box in station.GetComponentsInChildren<BoxCollider>(true))
        {
            // Colliders under the holder belong to the model itself and must not be read as the
            // station's footprint.
            if (box.gameObject.name != "Bounds" || box.transform.IsChildOf(holder)) continue;
            var e = box.size * 0.5f;
            bool first = true;
            // Bit 0, 1 and 2 of i pick the sign on x, y and z, so the eight values of i are the
            // eight corners of the box, each taken into holder space.
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -e.x : e.x,
                    (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                var p = holder.InverseTransformPoint(box.transform.TransformPoint(box.center + corner));
                if (first) { footprint = new Bounds(p, Vector3.zero); first = false; }
                else footprint.Encapsulate(p);
            }
            // Only the first matching collider is used; when it is too thin the method returns
            // false straight away without trying later ones.
            return footprint.size.x > 0.2f && footprint.size.z > 0.2f;
        }
        return false;
    }

    private static GameObject GhostVisual(MachineType type, Transform ghostRoot)
    {
        var rig = type.MakeRig();
        var holder = Place(ghostRoot, rig, _ => false);
        // When placement fails the ghost still shows the rig, unfitted, straight under the ghost
        // root.
        if (holder == null) { rig.Root.transform.SetParent(ghostRoot, false); return rig.Root; }
        return holder.gameObject;
    }

    // ---------------- Registration ----------------
    // Every machine, retired ones too (so saved ones still load), becomes a copy of the chemistry
    // station's definition with the machine's id, name, description, price and rank. Its station
    // item is a copy of the chemistry station's built item with the machine's model in it, so the
    // ghost the game shows while placing it is the machine; once placed, MachineView hides that
    // model along with the station's own meshes and puts up a live one. Runs once per session; a
    // machine already in the registry is left as it is.
    public static void Register()
    {
        if (registered) return;

        // Without the chemistry station there is nothing to copy; registered stays false, so the
        // next load tries again.
        var template = Il2CppScheduleOne.Registry.GetItem("chemistrystation")?.TryCast<BuildableItemDefinition>();
        if (template == null)
            throw new InvalidOperationException("The base-game item 'chemistrystation' is not available yet.");

        // The front has to be known before the first model is placed, ghosts included.
        LearnFront(template);

        foreach (var type in All)
        {
            if (Il2CppScheduleOne.Registry.ItemExists(type.Id)) continue;

            var item = UnityEngine.Object.Instantiate(template);
            item.ID = type.Id;
            item.Name = type.Name;
            item.Description = type.Description;
            item.BasePurchasePrice = type.Price();
            // The settings name an S1API rank; the game's own ranks come in the same order.
            var rank = type.Rank();
            item.RequiresLevelToPurchase = rank.HasValue;
            if (rank.HasValue)
                item.RequiredRank = new Il2CppScheduleOne.Levelling.FullRank(
                    (Il2CppScheduleOne.Levelling.ERank)(int)rank.Value.Rank, rank.Value.Tier);
            // Same as the seed copy: the object is named by its id, and HideAndDontSave keeps it
            // out of the scene and alive between scenes.
            item.name = type.Id;
            item.hideFlags = HideFlags.HideAndDontSave;

            // The machine's own station item, kept under the inactive template root.
            var built = VisualKit.CopyPrefab(template.BuiltItem.gameObject, type.Id + "_BuiltItem");
            try { GhostVisual(type, built.transform); }
            catch (Exception ex) { Log.Warning($"{type.Name}: couldn't put its model on the placement ghost, "
                + "so it looks like a chemistry station until it is placed. " + ex.Message); }
            item.BuiltItem = built.GetComponent<ChemistryStation>();

            Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Registry>.Instance.AddToRegistry(item);
            Log.Msg($"Registered machine {type.Name} ({type.Id}).");
        }
        registered = true;
    }

    // ---------------- Recipe lists ----------------
    // Each machine shows only its own recipes. A stock station doesn't show any
    // machine recipe; the basic shortcut recipes follow the setting, and every
    // other recipe stays allowed.
    public static bool Allowed(ChemistryStation station, StationRecipe recipe)
    {
        if (recipe == null) return true;
        string id;
        // A recipe whose id can't be read is let through rather than hidden.
        try { id = recipe.RecipeID ?? string.Empty; } catch { return true; }

        // On a machine only its own list counts; on a stock station every machine recipe is
        // refused next.
        if (TryGetType(station, out var type)) return type.RecipeIds.Contains(id);
        if (MachineRecipeIds.Contains(id)) return false;

        // The shortcut recipes are reachable only while the setting allows them.
        if (string.Equals(id, "opioidmod:morphine-basic", StringComparison.OrdinalIgnoreCase)
            || string.Equals(id, "opioidmod:heroin-basic", StringComparison.OrdinalIgnoreCase))
            return Cfg.ShortcutRecipes.Value;
        return true;
    }

    /// <summary>
    /// Entries are keyed by native pointer so only those this code deactivated are turned back on;
    /// entries the game hid for its own reasons stay hidden.
    /// </summary>
    private static readonly HashSet<nint> hiddenEntries = new();
    private static bool fixingSelection;

    // Hides the recipes this station may not run, shows again the entries it hid
    // before, then fixes the selection.
    public static void FilterRecipes(ChemistryStationInterface ui)
    {
        if (ui == null || ui.recipeEntries == null) return;
        var station = ui.ChemistryStation;
        for (int i = 0; i < ui.recipeEntries.Count; i++)
        {
            var entry = ui.recipeEntries[i];
            if (entry == null) continue;
            bool show = Allowed(station, entry.Recipe);
            var go = entry.gameObject;
            if (!show)
            {
                if (go.activeSelf)
                {
                    go.SetActive(false);
                    hiddenEntries.Add(entry.Pointer);
                }
            }
            else if (hiddenEntries.Remove(entry.Pointer) && !go.activeSelf)
                go.SetActive(true);
        }
        FixSelection(ui);
    }

    // Moves the panel's selection to one of this machine's recipes when the
    // current one isn't allowed (or nothing is selected).
    public static void FixSelection(ChemistryStationInterface ui)
    {
        // SetSelectedRecipe can call back into this method; the flag stops that re-entry.
        if (fixingSelection || ui == null || ui.recipeEntries == null) return;
        var station = ui.ChemistryStation;
        var cur = ui.selectedRecipe;
        // A selection that is still allowed is kept even if its ingredients are missing.
        if (station == null || cur != null && Allowed(station, cur.Recipe)) return;

        // Prefer one we can run now; when something was selected, fall back to
        // the first allowed one shown.
        StationRecipeEntry ready = null, visible = null;
        for (int i = 0; i < ui.recipeEntries.Count; i++)
        {
            var e = ui.recipeEntries[i];
            if (e == null || !e.gameObject.activeSelf || e.Recipe == null) continue;
            if (!Allowed(station, e.Recipe)) continue;
            visible ??= e;
            if (station.HasIngredientsForRecipe(e.Recipe)) { ready = e; break; }
        }
        // With nothing selected, only a recipe whose ingredients are loaded gets picked; otherwise
        // the empty selection stays.
        var pick = ready ?? (cur != null ? visible : null);
        if (pick == null) return;
        try
        {
            fixingSelection = true;
            ui.SetSelectedRecipe(pick);
        }
        finally
        {
            fixingSelection = false;
        }
    }

    // ---------------- Begin ----------------
    public static bool SelectedAllowed(ChemistryStationInterface ui)
    {
        var sel = ui?.selectedRecipe;
        // No selection counts as allowed here; Validate refuses it with its own message.
        return sel == null || Allowed(ui.ChemistryStation, sel.Recipe);
    }

    // Why the selected recipe can't start on this machine right now. Null when
    // nothing checked here stops it.
    public static string Blocker(ChemistryStationInterface ui, ChemistryStation station, MachineType type)
        => Blocker(station, type, ui.selectedRecipe?.Recipe);

    public static string Blocker(ChemistryStation station, MachineType type, StationRecipe recipe)
    {
        string packaged = ProductInputs.PackagedInput(station);
        // A packaged input is reported first, even with no recipe selected.
        if (packaged != null) return "Unpackage the " + packaged + " first.";
        if (recipe == null) return null;
        if (!Allowed(station, recipe)) return "The " + type.Name + " can't make that.";
        // Running cycles and missing ingredients return null here so the built-in panel shows its
        // own state; Validate and StartByEmployee check ingredients separately.
        if (station.CurrentCookOperation != null || !station.HasIngredientsForRecipe(recipe)) return null;
        string wrong = OpioidMod.Systems.Quality.PurifyBlocker(station, recipe);
        if (wrong != null) return wrong;
        if (!station.DoesOutputHaveSpace(recipe))
            return station.OutputSlot != null && station.OutputSlot.Quantity > 0
                ? "Take the finished batch out of the output slot first."
                : "This batch is too big for the output slot.";
        return null;
    }

    public static void Begin(ChemistryStationInterface ui, ChemistryStation station, MachineType type)
    {
        var recipe = ui.selectedRecipe?.Recipe;
        if (!Validate(ui, station, type, recipe)) return;
        if (Cfg.HandsOnLoading.Value
            && Loading.HandsOn.TryBegin(ui, station, type, recipe, views.TryGetValue(station.Pointer, out var v) ? v.Contents : null))
            return;     // hands-on loading took over
        StartCycle(ui, station, type, recipe);
    }

    // The cycle itself - everything Begin does once the inputs are in their
    // slots. closeUi: false leaves the panel open.
    public static bool StartCycle(ChemistryStationInterface ui, ChemistryStation station,
        MachineType type, StationRecipe recipe, bool closeUi = true)
    {
        if (!Validate(ui, station, type, recipe)) return false;

        Launch(station, recipe, who: null);
        if (closeUi) ui.Close();
        return true;
    }

    // An employee working the station: no player on the panel, same rules,
    // same cycle - and the log names who started it.
    public static bool StartByEmployee(ChemistryStation station, MachineType type,
        StationRecipe recipe, string who)
    {
        if (station.CurrentCookOperation != null || !Allowed(station, recipe)) return false;
        // Prepare must run before Blocker, whose packaged-input and purify checks read what it
        // sets up.
        ProductInputs.Prepare();
        if (Blocker(station, type, recipe) != null || !station.HasIngredientsForRecipe(recipe))
            return false;
        Launch(station, recipe, who);
        return true;
    }

    private static void Launch(ChemistryStation station, StationRecipe recipe, string who)
    {
        // Quality is worked out from the ingredients before they are consumed; after
        // ConsumeIngredients the slots no longer hold them.
        var quality = recipe.CalculateQuality(station.GetIngredients());

        ConsumeIngredients(station, recipe);
        // The operation is sent through the station so its networking carries the cycle to other
        // players.
        var operation = new ChemistryCookOperation(recipe, quality, recipe.FinalLiquidColor, 1f, 0);
        station.SendCookOperation(operation);
        Log.Msg($"{station.ItemInstance?.Definition?.Name ?? "Machine"} started {recipe.RecipeTitle} "
            + $"({quality} quality, {recipe.CookTime_Mins} min)"
            + (who != null ? $" by {who}" : string.Empty) + ".");
    }

    // One place for the refusals Begin shows: the log names why, the panel
    // shows the short reason.
    private static bool Validate(ChemistryStationInterface ui, ChemistryStation station,
        MachineType type, StationRecipe recipe)
    {
        if (recipe == null)
        {
            Refuse(ui, type, "no recipe selected", "Choose a recipe first.");
            return false;
        }
        if (station.CurrentCookOperation != null)
        {
            Refuse(ui, type, "a cycle is already running", "A cycle is already running.");
            return false;
        }

        ProductInputs.Prepare();

        string blocker = Blocker(station, type, recipe);
        if (blocker != null)
        {
            string shown = blocker;
            // Only the log text gets the batch size and stack limit; the panel still shows the
            // short reason.
            if (!station.DoesOutputHaveSpace(recipe))
            {
                // The log says which batch it is and how big.
                int limit = 0;
                try { limit = recipe.Product?.Item?.StackLimit ?? 0; } catch { }
                shown = $"{blocker} (batch of {recipe.Product?.Quantity} " +
                    $"{recipe.Product?.Item?.Name}, stack limit {limit})";
            }
            Refuse(ui, type, shown, blocker);
            return false;
        }
        if (!station.HasIngredientsForRecipe(recipe))
        {
            Refuse(ui, type, $"ingredients for {recipe.RecipeTitle} are missing",
                "Some ingredients are missing.");
            return false;
        }
        return true;
    }

    private static readonly HashSet<string> refusalsLogged = new();

    private static void Refuse(ChemistryStationInterface ui, MachineType type, string why, string shown)
    {
        // Each machine type and reason is logged once per session so a repeated press doesn't
        // flood the log.
        if (refusalsLogged.Add(type.Id + ":" + why))
            Log.Msg($"{type.Name}: Begin didn't start a cycle: {why}.");
        ShowError(ui, shown);
    }

    public static void ShowError(ChemistryStationInterface ui, string text)
    {
        if (ui.ErrorLabel != null)
        {
            ui.ErrorLabel.text = text;
            ui.ErrorLabel.gameObject.SetActive(true);
            ui.ErrorLabel.enabled = true;
            if (ui.InstructionLabel != null) ui.InstructionLabel.enabled = false;
        }
        if (ui.BeginButton != null) ui.BeginButton.interactable = false;
    }

    // ---------------- Loaded cycles ----------------
    // A cycle that lost its recipe asset (a save loading or a network copy) keeps
    // the recipe id: give it the asset back. No-op when it still has it.
    private static readonly HashSet<string> resolvedLogged = new();

    public static void ResolveRecipe(ChemistryCookOperation operation)
    {
        if (operation == null) return;
        try
        {
            // Operations that still hold their recipe asset are left alone.
            if (operation.recipe != null) return;
            var id = operation.RecipeID;
            if (string.IsNullOrEmpty(id)) return;
            var recipe = FindRecipe(id);
            if (recipe == null) return;
            operation.recipe = recipe;
            if (resolvedLogged.Add(id))
                Log.Msg($"Gave a {recipe.RecipeTitle} cycle its recipe ({id}); "
                    + "the game had lost it (a save loading or a network copy).");
        }
        catch (Exception ex)
        {
            // A failure is logged only once for the whole session, whatever the recipe id.
            if (resolvedLogged.Add("failed"))
                Log.Warning("Couldn't resume a saved machine cycle: " + ex.Message);
        }
    }

    // Every ChemistryStationRecipe S1API has registered, looked up by recipe id
    // among its generic StationRecipes. Recipes may be registered later, so a
    // miss builds the table again.
    private static Dictionary<string, StationRecipe> recipesById;

    // By recipe id.
    public static StationRecipe Recipe(string id) => FindRecipe(id);

    private static StationRecipe FindRecipe(string id)
    {
        // The table is rebuilt on any miss, so an unknown id costs a full rescan on each call.
        if (recipesById == null || !recipesById.ContainsKey(id))
        {
            recipesById = new Dictionary<string, StationRecipe>(StringComparer.OrdinalIgnoreCase);
            // The StationRecipe behind an S1API recipe is read by reflection, non-public included;
            // when the property isn't there the table stays empty.
            var prop = typeof(S1API.Stations.ChemistryStationRecipe).GetProperty(
                "S1StationRecipe",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.NonPublic);
            foreach (var cs in S1API.Stations.ChemistryStationRecipes.GetAll())
            {
                if (prop?.GetValue(cs) is StationRecipe s && !string.IsNullOrEmpty(cs.RecipeID))
                    recipesById[cs.RecipeID] = s;
            }
        }
        return recipesById.TryGetValue(id, out var r) ? r : null;
    }

    // The game's chemistry panel keeps its own recipe list, and cycles arriving
    // over the network look their recipe up there. This adds every registered
    // recipe the list doesn't have yet.
    public static void ShareRecipes()
    {
        try
        {
            // Called only to fill recipesById; the id looked up doesn't matter.
            FindRecipe("opioidmod:extract-processor");
            if (recipesById == null || recipesById.Count == 0) return;
            int added = 0, screens = 0;
            foreach (var panel in Resources.FindObjectsOfTypeAll<ChemistryStationInterface>())
            {
                var list = panel != null ? panel.Recipes : null;
                if (list == null) continue;
                screens++;
                var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < list.Count; i++)
                {
                    var id = list[i]?.RecipeID;
                    if (id != null) known.Add(id);
                }
                foreach (var kv in recipesById)
                {
                    // known.Add also guards against adding the same id twice within one list.
                    if (kv.Value == null || !known.Add(kv.Key)) continue;
                    list.Add(kv.Value);
                    added++;
                }
            }
            if (added > 0) Log.Msg($"Machines: gave the game's recipe list {added} recipe(s) "
                    + $"({screens} screen(s)), so cycles arriving over the network find theirs.");
        }
        catch (Exception ex)
        {
            if (resolvedLogged.Add("share-failed"))
                Log.Warning("Machines: couldn't add the recipes to the game's list ("
                    + ex.Message + "); a joining player may see errors for running machines.");
        }
    }

    private static void ConsumeIngredients(ChemistryStation station, StationRecipe recipe)
    {
        var slots = station.IngredientSlots;
        foreach (var ingredient in recipe.Ingredients)
        {
            int remaining = ingredient.Quantity;
            // An ingredient may be spread over several slots; they are drained in slot order until
            // the amount is met.
            for (int s = 0; s < slots.Length && remaining > 0; s++)
            {
                var slot = slots[s];
                var item = slot?.ItemInstance;
                if (item == null || !Matches(ingredient, item.ID)) continue;
                int take = Math.Min(remaining, slot.Quantity);
                if (take > 0)
                {
                    // Slots whose item only matches another of the recipe's accepted items can
                    // also be drained, since Matches accepts any listed alternative.
                    slot.ChangeQuantity(-take, false);
                    remaining -= take;
                }
            }
            if (remaining > 0)
                Log.Warning($"{recipe.RecipeTitle}: {remaining} ingredient(s) were missing when the cycle started.");
        }
    }

    private static bool Matches(StationRecipe.IngredientQuantity ingredient, string itemId)
    {
        for (int j = 0; j < ingredient.Items.Count; j++)
        {
            var def = ingredient.Items[j];
            if (def != null && string.Equals(def.ID, itemId, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    // ---------------- Placed machines ----------------
    private static readonly Dictionary<nint, MachineView> views = new();
    private static readonly List<nint> gone = new();

    // The view of every machine placed right now.
    public static IEnumerable<MachineView> Placed => views.Values;

    // Whether an item id is one of the machines.
    public static bool IsMachine(string itemId)
        => itemId != null && ById.ContainsKey(itemId);

    public static bool TryGetTypeById(string itemId, out MachineType type)
    {
        type = null;
        return itemId != null && ById.TryGetValue(itemId, out type);
    }

    // Whether a text names one of the machines.
    public static bool IsMachineName(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var name = text.Trim();
        foreach (var t in All)
            if (string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    // Sets up a machine's operators and gives it its model, unless it already
    // has one.
    public static void Attach(ChemistryStation station, MachineType type)
    {
        Operators.SetUp(station, type);

        var ptr = station.Pointer;
        // A station is given a model only once; the operators above are set up again on every
        // call.
        if (views.ContainsKey(ptr)) return;
        var view = MachineView.Create(station, type);
        if (view != null) views[ptr] = view;
    }

    // Runs only while started: the first pass waits two seconds, then one
    // pass every five seconds.
    private static bool sweepActive;
    public static void StopSweep() => sweepActive = false;
    public static void StartSweep()
    {
        sweepActive = true;
        // Unscaled time keeps the sweep going while the game's time scale is paused or changed.
        nextSweep = Time.unscaledTime + 2f;
    }
    private static float nextSweep;
    private static void Sweep()
    {
        if (!sweepActive || Time.unscaledTime < nextSweep) return;
        // The next pass is set before the work so a throwing pass doesn't run again every frame.
        nextSweep = Time.unscaledTime + 5f;        // every five seconds
        // Keep each placed machine's operators set up.
        foreach (var v in views.Values)
            try { if (v.Station != null) Operators.SetUp(v.Station, v.Type); } catch { }
        // Scene stations that came to life without getting their model.
        try
        {
            int found = 0;
            foreach (var station in UnityEngine.Object.FindObjectsOfType<ChemistryStation>())
            {
                if (station == null || views.ContainsKey(station.Pointer)) continue;
                if (!TryGetType(station, out var type)) continue;
                Attach(station, type);
                // Counts only stations that actually got a view; a failed MachineView.Create
                // leaves it out and it is tried again next pass.
                if (views.ContainsKey(station.Pointer)) found++;
            }
            if (found > 0)
                Log.Msg($"Machines: gave {found} machine(s) their model after the fact "
                    + "(they arrived without the usual setup, e.g. from the host on join).");
        }
        catch (Exception ex)
        {
            if (resolvedLogged.Add("sweep-failed"))
                Log.Warning("Machines: couldn't check for machines without a model: " + ex.Message);
        }
    }

    public static void Tick()
    {
        // Hands-on timing runs even when no machine model is up.
        OpioidMod.Machines.Loading.HandsOn.TickCurrent(Time.deltaTime);
        Sweep();
        if (views.Count == 0) return;

        float dt = Time.deltaTime, t = Time.time;
        var camera = Camera.main;
        var camPos = camera != null ? camera.transform.position : Vector3.zero;

        // Whether this instance runs as the server.
        bool isServer = false;
        // When the network manager isn't ready the lookup may throw; the instance then counts as
        // not the server.
        try { isServer = InstanceFinder.IsServer; } catch { }
        foreach (var kv in views)
        {
            try
            {
                // A view that returns false is gathered and removed after the loop, since the
                // dictionary can't change while it is being enumerated.
                if (!kv.Value.Tick(dt, t, camPos, isServer)) gone.Add(kv.Key);
            }
            catch (Exception ex)
            {
                // One broken model must not stop the others.
                if (kv.Value.Failed(ex)) Log.Warning("A machine model hit an error (it keeps running): " + ex.Message);
            }
        }

        foreach (var key in gone)
        {
            if (views.TryGetValue(key, out var view))
            {
                // Dispose runs before removal so the model is torn down while the view is still
                // reachable.
                view.Dispose();
                views.Remove(key);
            }
        }
        gone.Clear();
    }
}
