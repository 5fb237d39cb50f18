// Stand-in for S1API's NPC handling: finds the mods' NPC subclasses, makes a game NPC for each as a save loads, and keeps their standing in the save folder.
using System.Reflection;
using System.Text.Json;
using MelonLoader;
using S1API.Entities;
using GameNPC = Il2CppScheduleOne.NPCs.NPC;
using GameSupplier = Il2CppScheduleOne.Economy.Supplier;

namespace S1API.Internal
{
    /// <summary>
    /// The mods' NPCs. As a save loads, one of each NPC subclass in the mod assemblies is created and
    /// configured, a game NPC (a Supplier for a supplier) is made for it in the world and registered
    /// with the game's NPC manager, its saved standing is put back, and OnCreated runs.
    /// Saved standing: <c>&lt;save folder&gt;/S1API/NPCs.json</c>, one entry per NPC id with its
    /// relationship (unlocked, how, delta) and, for a supplier, whether it is open and its debt.
    /// </summary>
    internal static class NpcStore
    {
        private static readonly List<NPC> live = new();

        /// <summary>The mod NPCs of the loaded save.</summary>
        internal static IReadOnlyList<NPC> Live => live;

        internal static string File(string saveFolder) => Path.Combine(saveFolder, "S1API", "NPCs.json");

        /// <summary>The mod NPC a game NPC was made for, or null for one of the game's own.</summary>
        internal static NPC OwnerOf(GameNPC native)
        {
            foreach (var npc in live)
            {
                if (ReferenceEquals(npc.Native, native))
                {
                    return npc;
                }
            }

            return null;
        }

        /// <summary>Removes the previous save's NPCs from the world.</summary>
        internal static void Clear()
        {
            foreach (var npc in live)
            {
                var native = npc.Native;
                if (native == null)
                {
                    continue;
                }

                Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry?.Remove(native);
                UnityEngine.Object.Destroy(native.gameObject);
            }

            live.Clear();
        }

        /// <summary>Creates every mod NPC for the save being loaded.</summary>
        internal static void Load(string saveFolder)
        {
            Clear();
            var saved = Read(saveFolder);
            foreach (var type in ModTypes.Concrete<NPC>())
            {
                try
                {
                    var npc = (NPC)Activator.CreateInstance(type, nonPublic: true);
                    var builder = new NPCPrefabBuilder();
                    npc.Configure(builder);
                    if (string.IsNullOrEmpty(builder.Id))
                    {
                        MelonLogger.Error($"[S1API] {type.FullName} gave no id in ConfigurePrefab, so it isn't made.");
                        continue;
                    }

                    npc.Prefab = builder;
                    npc.Native = Make(npc, builder);
                    npc.Appearance = new NPCAppearance(npc, builder.Appearance);
                    if (npc.IsSupplier)
                    {
                        npc.Supplier = new NPCSupplier(npc, builder.Supplier ?? new SupplierDefaults());
                        Suppliers.Setup(npc);
                    }

                    live.Add(npc);
                    Restore(npc, saved.TryGetValue(builder.Id, out var state) ? state : null);
                    npc.Created();
                }
                catch (Exception e)
                {
                    MelonLogger.Error($"[S1API] Couldn't make the NPC {type.FullName}: {(e as TargetInvocationException)?.InnerException ?? e}");
                }
            }
        }

        /// <summary>Writes every mod NPC's standing into the save folder.</summary>
        internal static void Save(string saveFolder)
        {
            var all = new SortedDictionary<string, NpcState>(StringComparer.Ordinal);
            foreach (var npc in live)
            {
                var native = npc.Native;
                if (native == null || native.RelationData == null)
                {
                    continue;
                }

                var state = new NpcState
                {
                    Unlocked = native.RelationData.Unlocked,
                    UnlockType = (int)NPCRelationship.UnlockTypeOf(native.RelationData),
                    Delta = native.RelationData.RelationDelta,
                };
                if (npc.Supplier != null)
                {
                    state.SupplierUnlocked = npc.Supplier.IsUnlocked;
                    state.Debt = npc.Supplier.Native?.Debt ?? 0f;
                }

                all[npc.ID] = state;
            }

            var file = File(saveFolder);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            System.IO.File.WriteAllText(file, JsonSerializer.Serialize(all, SaveableStore.Json));
        }

        /// <summary>Makes the game NPC for a mod NPC from its builder, registered with the game's NPC manager.</summary>
        private static GameNPC Make(NPC npc, NPCPrefabBuilder builder)
        {
            GameNPC native = npc.IsSupplier
                ? GameNPC.Create<GameSupplier>(builder.Id, builder.FirstName, builder.LastName, builder.SpawnPosition)
                : GameNPC.Create<GameNPC>(builder.Id, builder.FirstName, builder.LastName, builder.SpawnPosition);
            native.gameObject.name = builder.Id;

            var relation = builder.Relationship;
            native.RelationData.RelationDelta = relation.Delta;
            native.RelationData.Unlocked = relation.Unlocked;
            NPCRelationship.SetUnlockType(native.RelationData, relation.UnlockType);

            Voices.Apply(native, builder.Voice, builder.PitchMultiplier);

            // A phone-only contact has no body in the world.
            native.gameObject.SetActive(npc.IsPhysical);
            return native;
        }

        /// <summary>Puts a mod NPC's saved standing back; a new save keeps the builder's defaults.</summary>
        private static void Restore(NPC npc, NpcState state)
        {
            if (state == null)
            {
                return;
            }

            var relation = npc.Native.RelationData;
            relation.RelationDelta = state.Delta;
            relation.Unlocked = state.Unlocked;
            NPCRelationship.SetUnlockType(relation, (NPCRelationship.UnlockType)state.UnlockType);
            if (npc.Supplier != null)
            {
                npc.Supplier.IsUnlocked = state.SupplierUnlocked;
                var supplier = npc.Supplier.Native;
                if (supplier != null)
                {
                    supplier._debt = state.Debt;
                }
            }
        }

        private static Dictionary<string, NpcState> Read(string saveFolder)
        {
            var file = saveFolder == null ? null : File(saveFolder);
            if (file == null || !System.IO.File.Exists(file))
            {
                return new Dictionary<string, NpcState>();
            }

            try
            {
                return JsonSerializer.Deserialize<Dictionary<string, NpcState>>(System.IO.File.ReadAllText(file), SaveableStore.Json)
                    ?? new Dictionary<string, NpcState>();
            }
            catch (Exception e)
            {
                MelonLogger.Error($"[S1API] Couldn't read {file}, so the mods' NPCs start afresh: {e.Message}");
                return new Dictionary<string, NpcState>();
            }
        }

        /// <summary>One mod NPC's saved standing.</summary>
        private sealed class NpcState
        {
            public bool Unlocked;
            public int UnlockType;
            public float Delta;
            public bool SupplierUnlocked;
            public float Debt;
        }
    }
}
