using System;
using System.Collections.Generic;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using OpioidMod.Visuals;
using UnityEngine;

namespace OpioidMod.Machines.Loading;

/// What is loaded into one machine and where the copies of it sit on the
/// model.
///
/// The station's ingredient slots are counted per input rule, and copies of
/// the items are staged at each rule's spot while the machine is near.
///
/// A sequence borrows the staged copies for its duration; when it returns
/// them they are cleared and staged afresh.
internal sealed class Contents
{
    public readonly Layout Layout;
    public readonly Transform Root;
    public readonly MachineType Type;
    public bool Borrowed { get; private set; }

    private readonly ChemistryStation station;
    private readonly List<Transform> covers = new();
    private readonly Dictionary<Spot, Staged> staged = new();
    private readonly Transform container;
    private readonly int layer;
    private string shownKey = "";
    private float syncIn;

    // How far open the port covers are, and where they are being sent.
    private float portsOpen;
    private float portsTarget;

    private Contents(Layout layout, Transform root, MachineType type,
        ChemistryStation station)
    {
        Layout = layout;
        Root = root;
        Type = type;
        this.station = station;
        layer = root.gameObject.layer;
        GameObject holder = new("OpioidMod_Loading");
        container = holder.transform;
        container.SetParent(root, false);
        BuildPorts();
        VisualKit.SetLayer(holder, layer);
        // Machines do not all sync on the same frame.
        syncIn = UnityEngine.Random.Range(0.05f, 0.3f);
    }

    /// Null for a machine without a layout or whose model is not loaded.
    public static Contents Create(ChemistryStation station, MachineType type,
        MachineRig rig)
    {
        Layout layout = Layouts.For(type);
        if (layout == null || ModelAsset.Get(layout.Model) == null) return null;
        return new(layout, rig.Root.transform, type, station);
    }

    /// Each port in the layout gets a copy of the port model, whose cover
    /// is kept so it can be swung open.
    private void BuildPorts()
    {
        if (Layout.Ports.Count == 0) return;
        ModelAsset asset = ModelAsset.Get("loading_port");
        if (asset == null) return;
        foreach (Port port in Layout.Ports.Values)
        {
            Transform holder = new GameObject("Port_" + port.Name).transform;
            holder.SetParent(container, false);
            holder.localPosition = port.At;
            holder.localRotation = Quaternion.Euler(0f, port.Yaw, 0f);
            holder.localScale = Vector3.one * port.Scale;
            if (asset.Instantiate(holder).TryGetValue("Cover", out Transform cover))
                covers.Add(cover);
        }
    }

    public void OpenPorts(bool open) => portsTarget = open ? 1f : 0f;
    /// <summary>
    /// Checked against 0.999 rather than 1 so a float step short of the target still counts as
    /// open.
    /// </summary>
    public bool PortsOpen => portsOpen >= 0.999f;

    public void Tick(float dt, bool near)
    {
        if (portsOpen != portsTarget)
        {
            // MoveTowards with dt / 0.4 makes a full open or close take 0.4 s whatever the frame
            // rate; the eased value then swings covers up to 110 degrees.
            portsOpen = Mathf.MoveTowards(portsOpen, portsTarget, dt / 0.4f);
            Quaternion angle = Quaternion.Euler(Port.OpenAngle * Moves.Smooth(portsOpen), 0f, 0f);
            // Covers whose objects have since been destroyed are skipped rather than removed.
            foreach (Transform cover in covers)
                if (cover != null) cover.localRotation = angle;
        }

        // While borrowed or out of range nothing is resynced; otherwise the
        // staged copies are checked four times a second, from a stagger set
        // at creation.
        if (Borrowed || !near) return;
        syncIn -= dt;
        if (syncIn > 0f) return;
        syncIn = 0.25f;
        Sync();
    }

    /// What the ingredient slots hold for each input rule, in the layout's
    /// order. Per rule, the first matching item decides the id, and only
    /// slots holding that id are counted.
    public List<Want> Wanted()
    {
        List<Want> counted = new();
        Il2CppReferenceArray<ItemSlot> slots = station.IngredientSlots;
        if (slots == null) return counted;
        foreach (InputRule rule in Layout.Inputs)
        {
            string id = null;
            string name = "";
            int quantity = 0;
            for (int index = 0; index < slots.Length; index++)
            {
                ItemSlot slot = slots[index];
                ItemInstance held = slot?.ItemInstance;
                // Empty slots, slots with zero or negative quantity and items the rule does not
                // accept are all skipped.
                if (held == null || slot.Quantity <= 0
                    || !rule.Items.Contains(held.ID)) continue;
                if (id == null)
                {
                    id = held.ID;
                    name = held.Definition?.Name ?? rule.Name;
                }
                // Slots with another accepted item are ignored once the id is fixed, so a rule
                // taking two items shows only the one found first. Ids compare without case here
                // but with case in the rule's Items check.
                if (string.Equals(id, held.ID, StringComparison.OrdinalIgnoreCase))
                    quantity += slot.Quantity;
            }
            // Rules with nothing matching are left out, so the list can be shorter than
            // Layout.Inputs.
            if (id != null) counted.Add(new(rule, id, name, quantity));
        }
        return counted;
    }

    // ---- Staging ----

    internal sealed class Staged
    {
        public InputRule Rule;
        public string ItemId = "";
        public string ItemName = "";
        public int Quantity;
        public readonly List<Transform> Copies = new();
        public float Height;
    }

    /// One input rule with the item that fills it and how much of it.
    public readonly struct Want
    {
        public readonly InputRule Rule;
        public readonly string ItemId;
        public readonly string ItemName;
        public readonly int Quantity;
        public Want(InputRule rule, string itemId, string itemName, int quantity)
        {
            Rule = rule;
            ItemId = itemId;
            ItemName = itemName;
            Quantity = quantity;
        }
    }

    private void Sync(List<Want> first = null)
    {
        List<Want> wanted = new();
        // A spot shows one rule only; a later rule sharing a spot is dropped, whether from the
        // handed-in steps or the slots.
        HashSet<Spot> taken = new();
        // Entries handed in come first, so their spots are not taken by
        // what the slots hold.
        if (first != null)
            foreach (Want entry in first)
                if (taken.Add(entry.Rule.Spot))
                    wanted.Add(entry);
        foreach (Want entry in Wanted())
            if (taken.Add(entry.Rule.Spot))
                wanted.Add(entry);

        // The key caps each quantity at the spot's copy count, so adding items beyond what can be
        // shown does not rebuild the copies. With 5 copies, quantities 5 and 9 give the same key.
        StringBuilder key = new();
        foreach (Want entry in wanted)
            key.Append(entry.Rule.Spot.Name).Append(':').Append(entry.ItemId)
               .Append(':').Append(Math.Min(entry.Quantity,
                    entry.Rule.Spot.Copies.Count)).Append('|');
        // Unchanged contents leave the existing copies in place, so per-tick syncs cost only the
        // key build.
        if (key.ToString() == shownKey) return;

        Clear();
        // The key is stored even if some copies fail to build, so a failing item is not retried
        // until the contents change.
        shownKey = key.ToString();
        foreach (Want entry in wanted)
        {
            Spot spot = entry.Rule.Spot;
            Staged now = new()
            {
                Rule = entry.Rule, ItemId = entry.ItemId,
                ItemName = entry.ItemName, Quantity = entry.Quantity,
            };
            int copies = Math.Min(entry.Quantity, spot.Copies.Count);
            for (int index = 0; index < copies; index++)
            {
                Transform copy = Props.Make(entry.ItemId, entry.Rule.Size, container,
                    layer, out now.Height);
                // The first failed copy stops the spot; a spot with no copies built gets no entry
                // at all.
                if (copy == null) break;
                (Vector3 at, float yaw) = spot.Copy(index);
                copy.localPosition = at;
                copy.localRotation = Quaternion.Euler(0f, yaw, 0f);
                now.Copies.Add(copy);
            }
            // Staged entries keep the full quantity even where fewer copies were placed.
            if (now.Copies.Count > 0) staged[spot] = now;
        }
    }

    private void Clear()
    {
        foreach (Staged entry in staged.Values)
            foreach (Transform copy in entry.Copies)
                if (copy != null) UnityEngine.Object.Destroy(copy.gameObject);
        staged.Clear();
        shownKey = "";
    }

    // ---- Borrowing ----

    /// Restages with the given steps first and hands out the staged entry
    /// for each step, or null where its spot holds another rule or nothing.
    public Staged[] Borrow(List<Want> steps)
    {
        Borrowed = true;
        // Clear empties shownKey, so the following Sync always rebuilds even if the key matches.
        Clear();
        Sync(steps);
        Staged[] given = new Staged[steps.Count];
        for (int index = 0; index < steps.Count; index++)
            if (staged.TryGetValue(steps[index].Rule.Spot, out Staged found)
                && ReferenceEquals(found.Rule, steps[index].Rule))
                given[index] = found;
        return given;
    }

    /// Ends a borrow: the ports close and the copies are staged afresh.
    public void Return()
    {
        Borrowed = false;
        OpenPorts(false);
        // Copies handed out by Borrow may have been moved; clearing first destroys them and forces
        // a fresh stage.
        Clear();
        Sync();
    }

    public Transform FindPart(string name)
    {
        // Root.Find only matches a path from the root; a deeper part with this name is searched
        // for among all children, inactive ones included, and the first found wins.
        Transform found = Root.Find(name);
        if (found != null) return found;
        foreach (Transform candidate in Root.GetComponentsInChildren<Transform>(true))
            if (candidate.name == name) return candidate;
        return null;
    }
}
