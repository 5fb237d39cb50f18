// Stand-in for the game's staff management (Il2CppScheduleOne.Management, .UI.Management, .Employees, .Tools.ManagementClipboard): what each station and employee is set to, the clipboard's fields, and employees' work loop.
using Il2CppFishNet.Connection;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.StationFramework;
using UnityEngine;
using Behaviour = Il2CppScheduleOne.NPCs.Behaviour.Behaviour;
using BuildableList = Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.EntityFramework.BuildableItem>;

namespace Il2CppScheduleOne.Management
{
    /// <summary>A route an employee carries items along.</summary>
    public class TransitRoute : Il2CppSystem.Object
    {
        public TransitRoute(ITransitEntity source, ITransitEntity destination)
        {
            Source = source;
            Destination = destination;
        }

        public ITransitEntity Source { get; set; }
        public ITransitEntity Destination { get; set; }
    }

    /// <summary>One setting on the management clipboard.</summary>
    public class ConfigField : Il2CppSystem.Object
    {
        public EntityConfiguration ParentConfig { get; set; }
    }

    public class StringField : ConfigField
    {
        public string _defaultValue { get; set; } = "";
        public string Value { get; private set; } = "";

        /// <summary>
        /// The network argument is ignored here, so the value only changes on this object.
        /// </summary>
        public void SetValue(string value, bool network) => Value = value;
    }

    /// <summary>The station's recipe choice, from its options.</summary>
    public class StationRecipeField : ConfigField
    {
        public Il2CppSystem.Collections.Generic.List<StationRecipe> Options { get; set; } = new();
        public StationRecipe SelectedRecipe { get; private set; }

        /// <summary>
        /// As with the other fields in this stub, the network argument is ignored and the selection
        /// is only stored locally.
        /// </summary>
        public void SetRecipe(StationRecipe recipe, bool network) => SelectedRecipe = recipe;
    }

    /// <summary>An employee picked for a station; TypeRequirement is the kind of employee it takes.</summary>
    public class NPCField : ConfigField
    {
        public Il2CppSystem.Type TypeRequirement { get; set; }
        public NPC SelectedNPC { get; private set; }

        /// <summary>
        /// The network argument is ignored, and the NPC is stored without checking it against
        /// TypeRequirement.
        /// </summary>
        public void SetNPC(NPC npc, bool network) => SelectedNPC = npc;
    }

    /// <summary>A list of placed objects (an employee's stations); a change tells the configuration.</summary>
    public class ObjectListField : ConfigField
    {
        public BuildableList SelectedObjects { get; private set; } = new();
        public Il2CppSystem.Collections.Generic.List<Il2CppSystem.Type> TypeRequirements { get; } = new();
        public int MaxItems { get; set; } = 4;
        public Action<BuildableList> onListChanged;

        public void AddItem(BuildableItem item)
        {
            if (item != null && !SelectedObjects.Contains(item) && SelectedObjects.Count < MaxItems)
            {
                SelectedObjects.Add(item);
                onListChanged?.Invoke(SelectedObjects);
            }
        }

        public void RemoveItem(BuildableItem item)
        {
            if (SelectedObjects.Remove(item))
            {
                onListChanged?.Invoke(SelectedObjects);
            }
        }
    }

    /// <summary>An item picked from options (a pot's seed).</summary>
    public class ItemField : ConfigField
    {
        public Il2CppSystem.Collections.Generic.List<ItemDefinition> Options { get; set; } = new();
    }

    /// <summary>What the clipboard shows for one placed object or employee.</summary>
    public class EntityConfiguration : Il2CppSystem.Object
    {
        public StringField Name { get; } = new();
    }

    public class ChemistryStationConfiguration : EntityConfiguration
    {
        public ChemistryStationConfiguration(ChemistryStation station)
        {
            Station = station;
            Name.ParentConfig = this;
            Name.SetValue("Chemistry Station", false);
            Name._defaultValue = "Chemistry Station";
            Recipe = new StationRecipeField { ParentConfig = this };
            AssignedChemist = new NPCField { ParentConfig = this, TypeRequirement = Il2CppInterop.Runtime.Il2CppType.Of<Chemist>() };
        }

        public ChemistryStation Station { get; }
        public StationRecipeField Recipe { get; }
        public NPCField AssignedChemist { get; }
        public TransitRoute DestinationRoute { get; set; }
    }

    /// <summary>Shared by the employee configurations: a station is valid when its type is one the list takes.</summary>
    public abstract class EmployeeConfiguration : EntityConfiguration
    {
        protected static bool TypeAllowed(ObjectListField list, BuildableItem obj)
            => obj != null && list.TypeRequirements.Any(t => t != null && obj.GetIl2CppType().FullName == t.FullName);
    }

    public class ChemistConfiguration : EmployeeConfiguration
    {
        public ChemistConfiguration(Chemist chemist)
        {
            this.chemist = chemist;
            Stations = new ObjectListField { ParentConfig = this };
            Stations.TypeRequirements.Add(Il2CppInterop.Runtime.Il2CppType.Of<ChemistryStation>());
            Stations.onListChanged = AssignedStationsChanged;
        }

        public Chemist chemist { get; }
        public ObjectListField Stations { get; }

        public bool IsStationValid(BuildableItem obj, out string reason)
        {
            reason = TypeAllowed(Stations, obj) ? string.Empty : "Chemists don't use that.";
            return reason.Length == 0;
        }

        /// <summary>
        /// This handler has an empty body in this stub; the chemist instead reads
        /// Stations.SelectedObjects directly when it looks for work.
        /// </summary>
        public void AssignedStationsChanged(BuildableList objects)
        {
        }
    }

    public class BotanistConfiguration : EmployeeConfiguration
    {
        public BotanistConfiguration(Botanist botanist)
        {
            _botanist = botanist;
            Assigns = new ObjectListField { ParentConfig = this, MaxItems = 8 };
            Assigns.TypeRequirements.Add(Il2CppInterop.Runtime.Il2CppType.Of<Pot>());
            Assigns.TypeRequirements.Add(Il2CppInterop.Runtime.Il2CppType.Of<DryingRack>());
            Assigns.onListChanged = AssignsChanged;
        }

        public Botanist _botanist { get; }
        public ObjectListField Assigns { get; }
        public ITransitEntity Supplies { get; set; }

        public bool IsStationValid(BuildableItem obj, out string reason)
        {
            reason = TypeAllowed(Assigns, obj) ? string.Empty : "Botanists don't use that.";
            return reason.Length == 0;
        }

        /// <summary>The pots and racks the botanist works, as the last change of the list handed them on.</summary>
        public BuildableList AssignedObjects { get; private set; } = new();

        /// <summary>The botanist's pots and racks changed.</summary>
        public void AssignsChanged(BuildableList objects)
        {
            AssignedObjects = new BuildableList(objects);
        }
    }

    public class PackagerConfiguration : EmployeeConfiguration
    {
        public PackagerConfiguration(Packager packager)
        {
            this.packager = packager;
            Stations = new ObjectListField { ParentConfig = this };
            Stations.TypeRequirements.Add(Il2CppInterop.Runtime.Il2CppType.Of<PackagingStation>());
            Stations.onListChanged = AssignedStationsChanged;
        }

        public Packager packager { get; }
        public ObjectListField Stations { get; }

        /// <summary>The stations the handler works, as the last change of the list handed them on.</summary>
        public BuildableList AssignedStations { get; private set; } = new();

        public bool IsStationValid(BuildableItem obj, out string reason)
        {
            reason = TypeAllowed(Stations, obj) ? string.Empty : "Handlers don't use that.";
            return reason.Length == 0;
        }

        public void AssignedStationsChanged(BuildableList objects)
        {
            AssignedStations = new BuildableList(objects);
        }
    }

    /// <summary>The game's lists for the clipboard's pickers.</summary>
    public class ManagementUtilities : Singleton<ManagementUtilities>
    {
        private Il2CppSystem.Collections.Generic.List<SeedDefinition> _seeds;
        private IntPtr _seedsOwner;

        public Il2CppSystem.Collections.Generic.List<SeedDefinition> Seeds => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _seeds, ref _seedsOwner);
    }
}

namespace Il2CppScheduleOne.Tools
{
    public class ManagementClipboard : Singleton<ManagementClipboard>
    {
        public bool IsOpen { get; set; }
    }
}

namespace Il2CppScheduleOne.UI.Management
{
    /// <summary>The clipboard's control for lists of objects; clicking opens the object picker.</summary>
    public class ObjectListFieldUI : MonoBehaviour
    {
        private Il2CppSystem.Collections.Generic.List<ObjectListField> _fields;
        private IntPtr _fieldsOwner;

        public Il2CppSystem.Collections.Generic.List<ObjectListField> Fields => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _fields, ref _fieldsOwner);

        public void Clicked()
        {
            var selector = Resources.FindObjectsOfTypeAll<ObjectSelector>().FirstOrDefault();
            selector?.Open(Fields.Count > 0 ? Fields[0].TypeRequirements : null);
        }
    }

    /// <summary>The clipboard's control for an item choice; clicking lists its options.</summary>
    public class ItemFieldUI : MonoBehaviour
    {
        private Il2CppSystem.Collections.Generic.List<ItemField> _fields;
        private IntPtr _fieldsOwner;

        public Il2CppSystem.Collections.Generic.List<ItemField> Fields => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _fields, ref _fieldsOwner);
        private Il2CppSystem.Collections.Generic.List<ItemDefinition> _shownOptions;
        private IntPtr _shownOptionsOwner;

        public Il2CppSystem.Collections.Generic.List<ItemDefinition> ShownOptions => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _shownOptions, ref _shownOptionsOwner);

        public void Clicked()
        {
            ShownOptions.Clear();
            if (Fields.Count > 0 && Fields[0]?.Options != null)
            {
                ShownOptions.AddRange(Fields[0].Options);
            }
        }
    }

    /// <summary>The picker for placed objects, open while the player chooses.</summary>
    public class ObjectSelector : MonoBehaviour
    {
        public bool IsOpen { get; private set; }
        public Il2CppSystem.Collections.Generic.List<Il2CppSystem.Type> AllowedTypes { get; private set; }

        public void Open(Il2CppSystem.Collections.Generic.List<Il2CppSystem.Type> allowedTypes)
        {
            AllowedTypes = allowedTypes;
            IsOpen = true;
        }

        public void Close() => IsOpen = false;
    }
}

namespace Il2CppScheduleOne.Employees
{
    /// <summary>
    /// A hired worker. Each frame its UpdateBehaviour looks for work; with none it says why
    /// (SubmitNoWorkReason), as the clipboard shows.
    /// </summary>
    public class Employee : NPC
    {
        public bool Fired { get; set; }
        public bool IsWaitingOutside { get; set; }
        public bool IsIdle { get; private set; } = true;
        public bool IsWorking { get; private set; }
        public float CurrentWorkSpeed { get; set; } = 1f;
        private MoveItemBehaviour moveItemBehaviour;

        /// <summary>Carries items along routes (made with the employee's other behaviours).</summary>
        public MoveItemBehaviour MoveItemBehaviour
        {
            get => moveItemBehaviour ??= MakeBehaviour<MoveItemBehaviour>("Move items", 50);
            set => moveItemBehaviour = value;
        }
        public string NoWorkReason { get; private set; }
        public string NoWorkFix { get; private set; }
        public Dictionary<string, bool> AnimationBools { get; } = new();

        public bool CanWork() => !Fired && IsConscious;

        public void SetIdle(bool idle) => IsIdle = idle;

        public void MarkIsWorking() => IsWorking = true;

        /// <summary>
        /// Only the position is forwarded, and teleportIfFail is ignored; if Movement is null the
        /// call does nothing.
        /// </summary>
        public void SetDestination(Vector3 position, bool teleportIfFail = true) => Movement?.SetDestination(position);

        /// <summary>
        /// The connection argument is ignored; the value is just written into AnimationBools under
        /// the id, replacing any earlier value.
        /// </summary>
        public void SetAnimationBool_Networked(NetworkConnection conn, string id, bool value) => AnimationBools[id] = value;

        /// <summary>Says why there's no work, and what would fix it (the higher priority wins a frame).</summary>
        public void SubmitNoWorkReason(string reason, string fix, int priority = 0)
        {
            // In this stub the priority argument is ignored, so the last call in a frame wins
            // whatever its priority, unlike what the summary above describes.
            NoWorkReason = reason;
            NoWorkFix = fix;
        }

        /// <summary>Looks for work; the base employee has none.</summary>
        protected virtual void UpdateBehaviour()
        {
            SubmitNoWorkReason("There's nothing for me to do right now.", string.Empty, 0);
        }

        private void Update()
        {
            // IsWorking is cleared each frame, and only MarkIsWorking sets it again; in this stub
            // only Chemist calls it, so botanists and packagers never show as working.
            IsWorking = false;
            if (CanWork())
            {
                UpdateBehaviour();
            }
        }

        protected T MakeBehaviour<T>(string name, int priority) where T : Behaviour
            => Behaviour != null ? Behaviour.Add<T>(this, name, priority) : null;
    }

    public class Chemist : Employee
    {
        private ChemistConfiguration config;

        public ChemistConfiguration configuration => config ??= new ChemistConfiguration(this);

        /// <summary>The assigned stations whose selected recipe can start.</summary>
        public Il2CppSystem.Collections.Generic.List<ChemistryStation> GetChemistryStationsReadyToStart()
            => new(Stations().Where(s => s.CurrentCookOperation == null
                && s.stationConfiguration?.Recipe?.SelectedRecipe is { } recipe
                && s.HasIngredientsForRecipe(recipe) && s.DoesOutputHaveSpace(recipe)));

        /// <summary>The assigned stations with output waiting to be taken away.</summary>
        public Il2CppSystem.Collections.Generic.List<ChemistryStation> GetChemStationsReadyToMove()
            => new(Stations().Where(s => s.OutputSlot != null && s.OutputSlot.Quantity > 0 && s.stationConfiguration?.DestinationRoute != null));

        private IEnumerable<ChemistryStation> Stations()
            => configuration.Stations.SelectedObjects.Select(o => o as ChemistryStation).Where(s => s != null);

        protected override void UpdateBehaviour()
        {
            if (configuration.Stations.SelectedObjects.Count == 0)
            {
                SubmitNoWorkReason("I haven't been assigned any stations.", "Use your management clipboard to assign me stations.", 0);
            }
            else if (GetChemistryStationsReadyToStart().Count == 0 && GetChemStationsReadyToMove().Count == 0)
            {
                SubmitNoWorkReason("There's nothing for me to do right now.", string.Empty, 0);
            }
            else
            {
                MarkIsWorking();
            }
        }
    }

    public class Botanist : Employee
    {
        private BotanistConfiguration config;

        public BotanistConfiguration configuration => config ??= new BotanistConfiguration(this);
        private Il2CppSystem.Collections.Generic.List<Behaviour> _workBehavioursField;
        private IntPtr _workBehavioursFieldOwner;

        public Il2CppSystem.Collections.Generic.List<Behaviour> _workBehaviours => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _workBehavioursField, ref _workBehavioursFieldOwner);

        public ITransitEntity GetSuppliesAsTransitEntity() => configuration.Supplies;

        public bool IsEntityAccessible(ITransitEntity entity) => entity != null && Movement != null && Movement.CanGetTo(entity);

        protected override void UpdateBehaviour()
        {
            // The botanist only checks whether it has been assigned anything; with pots or racks
            // assigned it still reports that there is nothing to do, because this stub never looks
            // for actual work.
            if (configuration.AssignedObjects.Count == 0)
            {
                SubmitNoWorkReason("I haven't been assigned anything.", "Use your management clipboard to assign me pots and racks.", 0);
            }
            else
            {
                SubmitNoWorkReason("There's nothing for me to do right now.", string.Empty, 0);
            }
        }
    }

    public class Packager : Employee
    {
        private PackagerConfiguration config;

        public PackagerConfiguration configuration => config ??= new PackagerConfiguration(this);
        public Behaviour PackagingBehaviour { get; set; }
        public Behaviour BrickPressBehaviour { get; set; }

        protected override void UpdateBehaviour()
        {
            // As with the botanist, the packager never finds work in this stub: it only chooses
            // between the "not assigned" reason and the "nothing to do" reason.
            if (configuration.AssignedStations.Count == 0)
            {
                SubmitNoWorkReason("I haven't been assigned to any stations or routes.", "Use your management clipboard to assign me stations or routes.", 0);
            }
            else
            {
                SubmitNoWorkReason("There's nothing for me to do right now.", string.Empty, 0);
            }
        }
    }
}
