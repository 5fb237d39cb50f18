// Stand-in for S1API.Entities.NPC: the base of a mod's NPCs (each backed by a real game NPC) and the wrapper of the game's own NPCs.
using System.Runtime.CompilerServices;
using S1API.Internal;
using S1API.Messaging;
using UnityEngine;
using GameNPC = Il2CppScheduleOne.NPCs.NPC;

namespace S1API.Entities
{
    /// <summary>
    /// An NPC. A mod derives from this class to add its own: the library finds the subclass in the
    /// mod's assembly, creates it as a save loads, calls <see cref="ConfigurePrefab"/>, makes the game
    /// NPC from the builder (registered with the game's NPC manager, with its identity, position,
    /// relationship, conversation and, for a supplier, its shop) and then calls <see cref="OnCreated"/>.
    /// The game's own NPCs are reached through the same type in <see cref="All"/>.
    /// </summary>
    public class NPC
    {
        private static readonly ConditionalWeakTable<GameNPC, NPC> wrappers = new();

        private NPCRelationship relationship;
        private NPCDialogue dialogue;

        /// <summary>A mod's NPC: the game NPC is made for it as the save loads.</summary>
        protected NPC()
        {
        }

        private NPC(GameNPC native)
        {
            Native = native;
        }

        /// <summary>The game NPC behind this one.</summary>
        internal GameNPC Native { get; set; }

        /// <summary>The builder's settings, kept for a mod NPC once it has been configured.</summary>
        internal NPCPrefabBuilder Prefab { get; set; }

        /// <summary>Whether the NPC has a body in the world; one that doesn't is a phone contact only.</summary>
        public virtual bool IsPhysical => false;

        /// <summary>Whether the NPC sells to the player as a supplier, with a shop in the Deliveries app.</summary>
        public virtual bool IsSupplier => false;

        /// <summary>The NPC's id, as the game knows it.</summary>
        public string ID => Native?.ID;

        /// <summary>The NPC's standing with the player.</summary>
        public NPCRelationship Relationship => relationship ??= new NPCRelationship(Require());

        /// <summary>The NPC's supplier side; null for an NPC that isn't a supplier.</summary>
        public NPCSupplier Supplier { get; internal set; }

        /// <summary>The NPC's looks: the defaults from <see cref="ConfigurePrefab"/>, put on the game's avatar by Build.</summary>
        public NPCAppearance Appearance { get; internal set; }

        /// <summary>The NPC's conversations: containers of nodes and choices the player is offered on interacting.</summary>
        public NPCDialogue Dialogue => dialogue ??= new NPCDialogue(this);

        /// <summary>Where the NPC stands in the world.</summary>
        public Vector3 Position
        {
            get => Require().transform.position;
            set => Require().transform.position = value;
        }

        /// <summary>The NPC's transform in the world.</summary>
        public Transform Transform => Require().transform;

        /// <summary>False while the NPC is knocked out or dead.</summary>
        public bool IsConscious => Require().IsConscious;

        /// <summary>Every NPC in the world: the mod's own and the game's, as the game's NPC manager lists them.</summary>
        public static IReadOnlyList<NPC> All
        {
            get
            {
                var registry = Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry;
                var all = new List<NPC>();
                if (registry == null)
                {
                    return all;
                }

                for (var i = 0; i < registry.Count; i++)
                {
                    var native = registry[i];
                    if (native != null)
                    {
                        all.Add(For(native));
                    }
                }

                return all;
            }
        }

        /// <summary>The mod NPC of type <typeparamref name="T"/> in the loaded world, or null when there is none.</summary>
        public static T Get<T>() where T : NPC
            => All.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Texts the player from this NPC through its phone conversation. <paramref name="responses"/>
        /// are the replies offered to the player, shown <paramref name="responseDelay"/> seconds later;
        /// <paramref name="network"/> shares the message with the other players.
        /// </summary>
        public void SendTextMessage(string message, Response[] responses = null, float responseDelay = 1f, bool network = true)
            => Messages.Send(Require(), message, responses, responseDelay, network);

        /// <summary>Sets the NPC up from the builder: its id, name, spawn point, voice, looks, relationship and supplier settings.</summary>
        protected virtual void ConfigurePrefab(NPCPrefabBuilder builder)
        {
        }

        /// <summary>Runs once the game NPC exists and this NPC's saved state is back.</summary>
        protected virtual void OnCreated()
        {
        }

        internal void Configure(NPCPrefabBuilder builder) => ConfigurePrefab(builder);

        internal void Created() => OnCreated();

        /// <summary>The library's NPC for a game NPC: the mod's own when it made it, a wrapper otherwise.</summary>
        internal static NPC For(GameNPC native)
        {
            var own = NpcStore.OwnerOf(native);
            return own ?? wrappers.GetValue(native, n => new NPC(n));
        }

        private GameNPC Require()
            => Native != null ? Native : throw new InvalidOperationException($"{GetType().Name} has no game NPC yet: NPCs are made as a save loads.");
    }
}
