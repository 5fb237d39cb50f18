// Stand-in for the game's services (Il2CppScheduleOne.Audio, .Core.Audio, .FX, .Interaction, .Map, .Doors, .Levelling, .Leveling, .Variables): audio levels, post-processing, interaction, map regions, ranks and the networked variables.
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Tools;
using UnityEngine;
using UnityEngine.Audio;

namespace Il2CppScheduleOne.Core.Audio
{
    public enum EAudioType
    {
        FX = 0,
        Ambient = 1,
        Music = 2,
        Voice = 3,
        UI = 4,
        SFX = 5,
    }
}

namespace Il2CppScheduleOne.Audio
{
    using Il2CppScheduleOne.Core.Audio;

    /// <summary>The game's mixer and the player's volume settings.</summary>
    public class AudioManager : Singleton<AudioManager>
    {
        private readonly Dictionary<EAudioType, float> volumes = new();

        public AudioMixerGroup MainGameMixer { get; set; }
        public float MasterVolume { get; set; } = 1f;

        /// <summary>The type's volume setting, times the master volume when scaled.</summary>
        public float GetVolume(EAudioType type, bool scaled = true)
        {
            float volume = volumes.TryGetValue(type, out var v) ? v : 1f;
            return scaled ? volume * MasterVolume : volume;
        }

        public void SetVolume(EAudioType type, float volume) => volumes[type] = Mathf.Clamp01(volume);
    }
}

namespace Il2CppScheduleOne.FX
{
    /// <summary>The screen's post-processing, each setting a smoother others can override.</summary>
    public class PostProcessingManager : Singleton<PostProcessingManager>
    {
        public HDRColorSmoother ColorFilterController { get; } = new() { DefaultValue = Color.white };
        public FloatSmoother BloomController { get; } = new() { DefaultValue = 0.2f };
        public FloatSmoother SaturationController { get; } = new() { DefaultValue = 0f };
        public FloatSmoother ChromaticAberrationController { get; } = new() { DefaultValue = 0f };
    }
}

namespace Il2CppScheduleOne.Interaction
{
    /// <summary>Something the player can look at and use.</summary>
    public class InteractableObject : MonoBehaviour
    {
        public string Message { get; set; } = "";
    }

    /// <summary>What the player can interact with; something on screen can block it.</summary>
    public class InteractionManager : Singleton<InteractionManager>
    {
        /// <summary>What the player looks at now, if it can be used.</summary>
        public InteractableObject hoveredInteractableObject { get; set; }

        /// <summary>Whether a screen (an open UI element) stops the player interacting.</summary>
        public bool IsAnythingBlockingInteraction()
        {
            var camera = PlayerSingleton<PlayerCamera>.Instance;
            return camera != null && camera.ActiveUIElementCount > 0;
        }
    }
}

namespace Il2CppScheduleOne.Doors
{
    public class StaticDoor : MonoBehaviour
    {
        public bool Usable { get; set; } = true;

        /// <summary>Where a character stands to use the door.</summary>
        public Transform AccessPoint { get; set; }
    }
}

namespace Il2CppScheduleOne.Map
{
    public enum EMapRegion
    {
        Northtown = 0,
        Westville = 1,
        Downtown = 2,
        Docks = 3,
        Suburbia = 4,
        Uptown = 5,
    }

    public class MapRegionData : Il2CppSystem.Object
    {
        public EMapRegion Region { get; set; }
        public string Name { get; set; } = "";
        public bool IsUnlocked { get; set; }
    }

    /// <summary>The town's regions and which are open to the player.</summary>
    public class Map : Singleton<Map>
    {
        private Il2CppSystem.Collections.Generic.List<MapRegionData> _regions;
        private IntPtr _regionsOwner;

        public Il2CppSystem.Collections.Generic.List<MapRegionData> Regions => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _regions, ref _regionsOwner);

        public MapRegionData GetRegionData(EMapRegion region) => Regions.FirstOrDefault(r => r.Region == region);
    }

    /// <summary>A building characters go into, with its doors.</summary>
    public class NPCEnterableBuilding : MonoBehaviour
    {
        public string BuildingName { get; set; } = "";
        private Il2CppSystem.Collections.Generic.List<StaticDoor> _doors;
        private IntPtr _doorsOwner;

        public Il2CppSystem.Collections.Generic.List<StaticDoor> Doors => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _doors, ref _doorsOwner);

        public StaticDoor GetClosestDoor(Vector3 pos, bool useableOnly)
            => Doors.Where(d => d != null && (!useableOnly || d.Usable)).OrderBy(d => (d.transform.position - pos).sqrMagnitude).FirstOrDefault();
    }

    /// <summary>The navigation agent types the town's meshes are baked for.</summary>
    public static class NavMeshUtility
    {
        private static readonly string[] AgentTypes = { "Humanoid", "Big Humanoid", "Ignore Costs" };

        /// <summary>The agent type ID of the named settings, or -1.</summary>
        public static int GetNavMeshAgentID(string name) => Array.IndexOf(AgentTypes, name);
    }
}

namespace Il2CppScheduleOne.Leveling
{
    /// <summary>The older spelling of the ranks' namespace, which the game still carries; its types are in Il2CppScheduleOne.Levelling.</summary>
    internal static class NamespaceMarker
    {
    }
}

namespace Il2CppScheduleOne.Levelling
{
    public enum ERank
    {
        Street_Rat = 0,
        Hoodlum = 1,
        Peddler = 2,
        Hustler = 3,
        Bagman = 4,
        Enforcer = 5,
        Shot_Caller = 6,
        Block_Boss = 7,
        Underlord = 8,
        Baron = 9,
        Kingpin = 10,
    }

    /// <summary>A rank and a tier within it (1 to 5).</summary>
    public struct FullRank : IComparable<FullRank>
    {
        public ERank Rank;
        public int Tier;

        public FullRank(ERank rank, int tier)
        {
            Rank = rank;
            Tier = tier;
        }

        public int CompareTo(FullRank other) => Rank != other.Rank ? Rank.CompareTo(other.Rank) : Tier.CompareTo(other.Tier);

        public override string ToString() => $"{Rank} {Tier}";
    }

    /// <summary>The player's rank: XP buys tiers, five tiers a rank.</summary>
    public class LevelManager : NetworkSingleton<LevelManager>
    {
        public const int XPPerTier = 200;
        public const int TiersPerRank = 5;

        public ERank Rank { get; private set; }
        public int Tier { get; private set; } = 1;
        public int XP { get; private set; }
        public int TotalXP { get; private set; }

        /// <summary>Called with the old and the new rank when the player goes up a tier.</summary>
        public event Action<FullRank, FullRank> onRankUp;

        public FullRank GetFullRank() => new(Rank, Tier);

        public void AddXP(int xp)
        {
            TotalXP += xp;
            XP += xp;
            while (XP >= XPPerTier && !(Rank == ERank.Kingpin && Tier == TiersPerRank))
            {
                XP -= XPPerTier;
                var before = GetFullRank();
                if (++Tier > TiersPerRank)
                {
                    Tier = 1;
                    Rank++;
                }

                onRankUp?.Invoke(before, GetFullRank());
            }
        }

        /// <summary>Sets the rank directly (as a loaded save does).</summary>
        public void SetRank(FullRank rank, int xp = 0)
        {
            Rank = rank.Rank;
            Tier = rank.Tier;
            XP = xp;
        }
    }
}

namespace Il2CppScheduleOne.Variables
{
    /// <summary>
    /// The game's named variables, shared over the network. A value set here goes to the server
    /// (ReceiveValue), which stores it (the generated RpcLogic body); the server's own change (no
    /// connection) is passed to every guest too, a guest's is not.
    /// </summary>
    public class VariableDatabase : NetworkSingleton<VariableDatabase>
    {
        public enum EVariableType
        {
            Bool = 0,
            Number = 1,
        }

        public enum EVariableMode
        {
            Global = 0,
            Player = 1,
        }

        public enum EVariableReplicationMode
        {
            Local = 0,
            Networked = 1,
        }

        public Il2CppSystem.Collections.Generic.Dictionary<string, BaseVariable> VariableDict { get; } = new();

        public BaseVariable CreateVariable(string name, EVariableType type, string initialValue, bool persistent, EVariableMode mode, Player owner, EVariableReplicationMode replicationMode)
        {
            BaseVariable variable = type == EVariableType.Bool ? new BoolVariable() : new NumberVariable();
            variable.Name = name;
            variable.Persistent = persistent;
            variable.Mode = mode;
            variable.ReplicationMode = replicationMode;
            variable.SetValue(initialValue);
            VariableDict[name] = variable;
            return variable;
        }

        /// <summary>The guest's connection as the host sees it: a joining player's, with its own ClientId.</summary>
        private static readonly NetworkConnection Guest = new(1);

        /// <summary>Values on their way: a guest's writes to the host, the host's changes to the guests.</summary>
        private readonly Queue<(string Name, string Value)> toHost = new(), toGuests = new();

        public BaseVariable GetVariable(string variableName) => VariableDict.TryGetValue(variableName, out var v) ? v : null;

        /// <summary>Sets the variable, through the server when networked: a guest's write is also sent to the host.</summary>
        public void SetVariableValue(string variableName, string value, bool network = true)
        {
            if (network && InstanceFinder.IsServer)
            {
                ReceiveValue(null, variableName, value);
                return;
            }

            GetVariable(variableName)?.SetValue(value);
            if (network)
            {
                toHost.Enqueue((variableName, value));
            }
        }

        /// <summary>The server's entry for a value sent by a connection (null for the host's own).</summary>
        public void ReceiveValue(NetworkConnection conn, string variableName, string value)
        {
            RpcLogic___ReceiveValue_3895153758(conn, variableName, value);
            if (conn == null)
            {
                toGuests.Enqueue((variableName, value));
            }
        }

        /// <summary>Each frame this side takes what was sent to it: the host with the guest's connection.</summary>
        private void Update()
        {
            (string Name, string Value) sent;
            if (InstanceFinder.IsServer)
            {
                while (toHost.TryDequeue(out sent))
                {
                    ReceiveValue(Guest, sent.Name, sent.Value);
                }
            }
            else
            {
                while (toGuests.TryDequeue(out sent))
                {
                    RpcLogic___ReceiveValue_3895153758(null, sent.Name, sent.Value);
                }
            }
        }

        /// <summary>The body FishNet generates for the value's RPC: the variable takes the value.</summary>
        public void RpcLogic___ReceiveValue_3895153758(NetworkConnection conn, string variableName, string value)
            => GetVariable(variableName)?.SetValue(value);
    }

    public class BaseVariable : Il2CppSystem.Object
    {
        public string Name { get; set; } = "";
        public bool Persistent { get; set; }
        public VariableDatabase.EVariableMode Mode { get; set; }
        public VariableDatabase.EVariableReplicationMode ReplicationMode { get; set; }

        /// <summary>The value, boxed.</summary>
        public virtual Il2CppSystem.ValueType GetValue() => null;

        public virtual void SetValue(string value)
        {
        }
    }

    public class NumberVariable : BaseVariable
    {
        public float Value { get; set; }

        public override Il2CppSystem.ValueType GetValue() => new(Value);

        public override void SetValue(string value)
        {
            if (float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f))
            {
                Value = f;
            }
        }
    }

    public class BoolVariable : BaseVariable
    {
        public bool Value { get; set; }

        public override Il2CppSystem.ValueType GetValue() => new(Value);

        public override void SetValue(string value) => Value = bool.TryParse(value, out var b) && b;
    }
}
