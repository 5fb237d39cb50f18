// Stand-in for S1API.Entities' NPC parts: appearance, supplier side and dialogue, each working on the game NPC behind a mod NPC.
using S1API.Internal;
using UnityEngine;
using GameNPC = Il2CppScheduleOne.NPCs.NPC;
using GameSupplier = Il2CppScheduleOne.Economy.Supplier;

namespace S1API.Entities
{
    /// <summary>An NPC's looks: the defaults its ConfigurePrefab gave, put on the game's avatar by <see cref="Build"/>.</summary>
    public sealed class NPCAppearance
    {
        private readonly NPC npc;

        internal NPCAppearance(NPC npc, AvatarDefaults defaults)
        {
            this.npc = npc;
            Defaults = defaults;
        }

        internal AvatarDefaults Defaults { get; }

        /// <summary>Dresses the game NPC's avatar in these looks.</summary>
        public void Build() => Avatars.Apply(npc.Native, Defaults);
    }

    /// <summary>A supplier NPC's side as a seller: their terms, their shop and whether the player may order.</summary>
    public sealed class NPCSupplier
    {
        private readonly NPC npc;

        internal NPCSupplier(NPC npc, SupplierDefaults defaults)
        {
            this.npc = npc;
            Defaults = defaults;
        }

        internal SupplierDefaults Defaults { get; }

        internal GameSupplier Native => npc.Native?.TryCast<GameSupplier>();

        /// <summary>Whether the player can order from the supplier.</summary>
        internal bool IsUnlocked { get; set; }

        /// <summary>
        /// Opens the supplier to the player: the relationship is unlocked (as a recommendation) when
        /// it isn't yet, one of the player's customers texts the recommendation message, and the
        /// supplier's shop joins the Deliveries app. Unlocking an open supplier changes nothing.
        /// </summary>
        public void Unlock()
        {
            if (IsUnlocked)
            {
                return;
            }

            IsUnlocked = true;
            if (!npc.Relationship.IsUnlocked)
            {
                npc.Relationship.Unlock(NPCRelationship.UnlockType.Recommendation, true);
                Suppliers.Recommend(npc);
            }

            Suppliers.ShowInDeliveries(npc);
        }
    }
}
