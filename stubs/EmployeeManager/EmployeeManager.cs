// Stand-in for the Employee Manager mod: its app's rows for the placed objects and the shop's buildables, and its check of an employee's object list; the types, fields and methods Compat/EmployeeManagerCompat looks up by name.
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;

namespace EmployeeManager
{
    /// <summary>What an object is, as the app tells objects apart.</summary>
    public enum Kind
    {
        Other = 0,
        ChemistryStation = 1,
        MixingStation = 2,
        PackagingStation = 3,
        DryingRack = 4,
        Pot = 5,
    }

    /// <summary>The job that works an object.</summary>
    public enum Role
    {
        None = 0,
        Botanist = 1,
        Chemist = 2,
        Handler = 3,
    }

    /// <summary>A placed object, or one planned (PlanUnit) and not built yet.</summary>
    public sealed class ObjInfo
    {
        public Kind Kind;
        public BuildableItem Item;
        public PUnit PlanUnit;
    }

    /// <summary>A planned object: what it will be, by item id.</summary>
    public sealed class PUnit
    {
        public Kind Kind;
        public string ItemId;
    }

    /// <summary>A buildable item a shop sells.</summary>
    public sealed class CatalogItem
    {
        public Kind Kind;
        public string Id;
    }

    /// <summary>One row of the app: the label, the job and the job's colour.</summary>
    public sealed class Row
    {
        public string Label;
        public Role Role;
        public Color Colour;
    }

    /// <summary>The app's colours for each job.</summary>
    public static class Ui
    {
        public static Color Botanist = new Color(0.25f, 0.55f, 0.28f, 1f);
        public static Color Chemist = new Color(0.9f, 0.8f, 0.23f, 1f);
        public static Color Handler = new Color(0.29f, 0.52f, 0.84f, 1f);
        public static Color None = new Color(0.6f, 0.6f, 0.6f, 1f);
    }

    /// <summary>What is in the world, read for the app.</summary>
    public static class Snapshot
    {
        public static string KindLabel(Kind kind) => kind switch
        {
            Kind.ChemistryStation => "Chemistry Station",
            Kind.MixingStation => "Mixing Station",
            Kind.PackagingStation => "Packaging Station",
            Kind.DryingRack => "Drying Rack",
            Kind.Pot => "Pot",
            _ => "Object",
        };

        public static Role RoleFor(Kind kind) => kind switch
        {
            Kind.ChemistryStation or Kind.MixingStation => Role.Chemist,
            Kind.PackagingStation => Role.Handler,
            Kind.DryingRack or Kind.Pot => Role.Botanist,
            _ => Role.None,
        };

        public static Kind KindOf(BuildableItem item) => item switch
        {
            ChemistryStation => Kind.ChemistryStation,
            MixingStation => Kind.MixingStation,
            PackagingStation => Kind.PackagingStation,
            DryingRack => Kind.DryingRack,
            Pot => Kind.Pot,
            _ => Kind.Other,
        };

        /// <summary>Every placed object.</summary>
        public static List<ObjInfo> Take()
        {
            var objects = new List<ObjInfo>();
            foreach (var item in Object.FindObjectsOfType<BuildableItem>())
            {
                if (item.Initialized)
                {
                    objects.Add(new ObjInfo { Kind = KindOf(item), Item = item });
                }
            }

            return objects;
        }

        /// <summary>Every buildable item the shops sell.</summary>
        public static List<CatalogItem> Catalog()
        {
            var items = new List<CatalogItem>();
            foreach (var shop in ShopInterface.AllShops)
            {
                foreach (var listing in shop.Listings)
                {
                    if (listing.Item is BuildableItemDefinition definition && definition.BuiltItem != null)
                    {
                        items.Add(new CatalogItem { Kind = KindOf(definition.BuiltItem), Id = definition.ID });
                    }
                }
            }

            return items;
        }
    }

    /// <summary>The app's staff screen: a row per object and per buildable on sale.</summary>
    public static class StaffScreen
    {
        public static Color KindColor(Kind kind) => Snapshot.RoleFor(kind) switch
        {
            Role.Botanist => Ui.Botanist,
            Role.Chemist => Ui.Chemist,
            Role.Handler => Ui.Handler,
            _ => Ui.None,
        };

        public static List<Row> Objects()
        {
            var rows = new List<Row>();
            foreach (var o in Snapshot.Take())
            {
                rows.Add(new Row { Label = Snapshot.KindLabel(o.Kind), Role = Snapshot.RoleFor(o.Kind), Colour = KindColor(o.Kind) });
            }

            return rows;
        }

        public static List<Row> Catalog()
        {
            var rows = new List<Row>();
            foreach (var c in Snapshot.Catalog())
            {
                rows.Add(new Row { Label = Snapshot.KindLabel(c.Kind), Role = Snapshot.RoleFor(c.Kind), Colour = KindColor(c.Kind) });
            }

            return rows;
        }
    }

    /// <summary>The app's edits of an employee's assignments.</summary>
    public static class Edits
    {
        /// <summary>Whether the list takes the object: its type is one of the list's type requirements.</summary>
        public static bool AcceptsInList(ObjectListField list, BuildableItem item)
            => item != null && list.TypeRequirements.Any(t => t != null && t.FullName == item.GetIl2CppType().FullName);
    }
}
