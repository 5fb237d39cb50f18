// Stand-in for the game's characters (Il2CppScheduleOne.NPCs, .Behaviour, .Schedules, .Relation, Il2CppScheduleOne.Combat, Vision, Noise, VoiceOver, Dialogue): who they are, their health, how they walk, what they notice and what they are doing.
using Il2CppFishNet.Object;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.NPCs.Schedules;
using Il2CppScheduleOne.Noise;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Vision;
using Il2CppScheduleOne.VoiceOver;
using UnityEngine;
using UnityEngine.AI;

namespace Il2CppScheduleOne.NPCs
{
    /// <summary>
    /// A character of the world. Its parts are components on its object or below it: the avatar
    /// (body), health, movement, awareness, behaviours, dialogue and voice.
    /// </summary>
    public class NPC : NetworkBehaviour
    {
        public string ID { get; set; } = "";
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public string FullName => string.IsNullOrEmpty(LastName) ? FirstName : FirstName + " " + LastName;
        public EMapRegion Region { get; set; }

        public Il2CppScheduleOne.AvatarFramework.Avatar Avatar { get; set; }
        public NPCHealth Health { get; set; }
        public NPCMovement Movement { get; set; }
        public NPCAwareness Awareness { get; set; }
        public NPCBehaviour Behaviour { get; set; }
        public DialogueHandler DialogueHandler { get; set; }
        public VOEmitter VoiceOverEmitter { get; set; }
        public NPCRelationData RelationData { get; set; } = new();
        public MSGConversation MSGConversation { get; set; }

        /// <summary>Not the game's: the effects of the products the character has used that are still on.</summary>
        public List<Effect> ActiveEffects { get; } = new();

        public bool IsConscious => Health == null || (!Health.IsDead && !Health.IsKnockedOut);
        public bool isVisible { get; set; } = true;
        public bool isInBuilding => CurrentBuilding != null;
        public NPCEnterableBuilding CurrentBuilding { get; set; }
        public bool IsInVehicle { get; set; }

        /// <summary>The last line shown over the character's head, and until when.</summary>
        public string WorldSpaceDialogue { get; private set; }
        public float WorldSpaceDialogueUntil { get; private set; }

        public void ShowWorldSpaceDialogue(string text, float duration)
        {
            WorldSpaceDialogue = text;
            WorldSpaceDialogueUntil = Time.time + duration;
        }

        /// <summary>Not the game's: the force of the last push that reached the character.</summary>
        public float LastImpactForce { get; private set; }

        /// <summary>A push: a hard enough one knocks the character over.</summary>
        public void ProcessImpactForce(Vector3 forcePoint, Vector3 forceDirection, float force)
        {
            LastImpactForce = force;
            if (force >= NPCMovement.RAGDOLL_THRESHOLD && Movement != null)
            {
                Movement.ActivateRagdoll_Server(forcePoint, forceDirection, force);
            }
        }

        /// <summary>Gives the character its phone conversation, made for it if it has none.</summary>
        public void CreateAndAssignDefaultMessageConversation()
        {
            MSGConversation = new MSGConversation(this, FullName);
            AssignConversationMessage();
        }

        /// <summary>Names the conversation after the character, as the phone's contact list shows it.</summary>
        public void AssignConversationMessage()
        {
            if (MSGConversation != null)
            {
                MSGConversation.contactName = FullName;
            }
        }

        /// <summary>Not the game's (its characters come from prefabs): sets up a character on a new object: avatar, health, movement, awareness,
        /// behaviours, dialogue, voice and schedule, and registers it.</summary>
        public static T Create<T>(string id, string firstName, string lastName, Vector3 position) where T : NPC
        {
            var go = new GameObject(firstName + " " + lastName);
            go.transform.position = position;
            go.AddComponent<NetworkObject>();
            var npc = go.AddComponent<T>();
            npc.ID = id;
            npc.FirstName = firstName;
            npc.LastName = lastName;
            npc.Avatar = Il2CppScheduleOne.AvatarFramework.Avatar.Build(go.transform);
            npc.Health = go.AddComponent<NPCHealth>();
            go.AddComponent<NavMeshAgent>();
            npc.Movement = go.AddComponent<NPCMovement>();
            npc.Movement._npc = npc;
            npc.Movement.SpeedController = go.AddComponent<NPCSpeedController>();
            npc.Awareness = go.AddComponent<NPCAwareness>();
            npc.Awareness.npc = npc;
            npc.Behaviour = NPCBehaviour.Build(npc);
            npc.DialogueHandler = go.AddComponent<DialogueHandler>();
            npc.VoiceOverEmitter = go.AddComponent<VOEmitter>();
            go.AddComponent<NPCScheduleManager>();
            npc.CreateAndAssignDefaultMessageConversation();
            NPCManager.NPCRegistry.Add(npc);
            return npc;
        }
    }

    /// <summary>Every character of the world.</summary>
    public class NPCManager : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<NPC> NPCRegistry { get; } = new();

        public static NPC GetNPC(string id) => NPCRegistry.FirstOrDefault(n => n != null && n.ID == id);
    }

    public class NPCHealth : MonoBehaviour
    {
        public const float MAX_HEALTH = 100f;

        public float Health { get; private set; } = MAX_HEALTH;
        public bool IsDead { get; private set; }
        public bool IsKnockedOut { get; private set; }

        public void TakeDamage(float damage, bool isLethal = true)
        {
            Health = Mathf.Max(0f, Health - damage);
            if (Health <= 0f)
            {
                if (isLethal)
                {
                    Die();
                }
                else
                {
                    KnockOut();
                }
            }
        }

        /// <summary>Puts the character down, ragdolled, until revived.</summary>
        public void KnockOut()
        {
            IsKnockedOut = !IsDead;
            GetComponent<NPCMovement>()?.ActivateRagdoll_Server(transform.position, Vector3.down, 0f);
        }

        /// <summary>Back on their feet, at full health.</summary>
        public void Revive()
        {
            IsDead = false;
            IsKnockedOut = false;
            Health = MAX_HEALTH;
            GetComponent<NPCMovement>()?.DeactivateRagdoll();
        }

        public void Die()
        {
            IsDead = true;
            IsKnockedOut = false;
            Health = 0f;
        }
    }

    /// <summary>One limit on a character's walking speed.</summary>
    public class SpeedControl : Il2CppSystem.Object
    {
        public enum EType
        {
            Override = 0,
            Multiply = 1,
        }

        public string id;
        public float speed;
        public int priority;
        public EType type;
    }

    /// <summary>How fast a character walks: the base multiplier, then the highest-priority control.</summary>
    public class NPCSpeedController : MonoBehaviour
    {
        private readonly List<SpeedControl> controls = new();

        public float _speedMultiplier { get; set; } = 1f;

        public void SetSpeedMultiplier(float mult) => _speedMultiplier = mult;

        public void AddSpeedControl(string id, float speed, int priority, SpeedControl.EType type)
        {
            RemoveSpeedControl(id);
            controls.Add(new SpeedControl { id = id, speed = speed, priority = priority, type = type });
        }

        public void RemoveSpeedControl(string id) => controls.RemoveAll(c => c.id == id);

        /// <summary>The speed factor in force.</summary>
        public float SpeedMultiplier
        {
            get
            {
                var top = controls.OrderByDescending(c => c.priority).FirstOrDefault();
                return top == null ? _speedMultiplier
                    : top.type == SpeedControl.EType.Override ? top.speed : _speedMultiplier * top.speed;
            }
        }
    }

    /// <summary>
    /// Walks the character to a destination on the ground, at its speed controller's pace, and
    /// handles falls (ragdolling) and warps.
    /// </summary>
    public class NPCMovement : MonoBehaviour
    {
        public const float RAGDOLL_THRESHOLD = 50f;
        public const float WalkSpeed = 1.8f;

        public enum EAgentType
        {
            Humanoid = 0,
            Big = 1,
            NoCosts = 2,
        }

        public NPC _npc { get; set; }
        public NPCSpeedController SpeedController { get; set; }
        public EAgentType AgentType { get; private set; }
        public bool Disoriented { get; set; }
        public Vector3? Destination { get; private set; }
        public int Stumbles { get; private set; }

        public NavMeshAgent _agent => GetComponent<NavMeshAgent>();
        public Vector3 FootPosition => transform.position;
        public bool IsMoving => Destination.HasValue && _npc != null && _npc.IsConscious && !(_npc.Avatar != null && _npc.Avatar.Ragdolled);

        public void SetDestination(Vector3 pos) => Destination = pos;

        public void Stop() => Destination = null;

        /// <summary>Whether the character can walk to within reach of the entity.</summary>
        public bool CanGetTo(ITransitEntity entity, float proximityReq = 1f) => entity != null && CanGetTo(entity.transform.position, proximityReq);

        /// <summary>Whether the walkable area of the character's agent type comes within reach of the position.</summary>
        public bool CanGetTo(Vector3 position, float proximityReq = 1f)
            => NavMesh.SamplePosition(position, out _, proximityReq, new NavMeshQueryFilter { agentTypeID = _agent != null ? _agent.agentTypeID : 0, areaMask = NavMesh.AllAreas });

        public void FacePoint(Vector3 point, float lerpTime = 0.5f)
        {
            var flat = point - transform.position;
            flat.y = 0f;
            if (flat.sqrMagnitude > 0.0001f)
            {
                transform.rotation = Quaternion.LookRotation(flat, Vector3.up);
            }
        }

        public void Stumble() => Stumbles++;

        /// <summary>Knocks the character over (the host's call).</summary>
        public void ActivateRagdoll_Server(Vector3 forcePoint, Vector3 forceDir, float forceMagnitude)
        {
            if (_npc?.Avatar != null)
            {
                _npc.Avatar.Ragdolled = true;
            }
        }

        public void DeactivateRagdoll()
        {
            if (_npc?.Avatar != null)
            {
                _npc.Avatar.Ragdolled = false;
            }
        }

        /// <summary>Changes the navigation agent type the character walks as.</summary>
        public void SetAgentType(EAgentType type)
        {
            AgentType = type;
            var agent = _agent;
            if (agent != null)
            {
                agent.agentTypeID = NavMeshUtility.GetNavMeshAgentID(type switch
                {
                    EAgentType.Big => "Big Humanoid",
                    EAgentType.NoCosts => "Ignore Costs",
                    _ => "Humanoid",
                });
            }
        }

        /// <summary>Puts the character somewhere at once.</summary>
        public void Warp(Vector3 position, Quaternion rotation)
        {
            transform.position = position;
            transform.rotation = rotation;
        }

        public void Warp(Vector3 position) => Warp(position, transform.rotation);

        /// <summary>Walks toward the destination; arrives within a few centimetres.</summary>
        private void Update()
        {
            if (!IsMoving)
            {
                return;
            }

            var to = Destination.Value - transform.position;
            float step = WalkSpeed * (SpeedController != null ? SpeedController.SpeedMultiplier : 1f) * Time.deltaTime;
            if (to.magnitude <= Mathf.Max(step, 0.05f))
            {
                transform.position = Destination.Value;
                Destination = null;
            }
            else
            {
                transform.position += to.normalized * step;
            }
        }
    }

    /// <summary>What a character sees and hears.</summary>
    public class NPCAwareness : MonoBehaviour
    {
        public NPC npc;

        /// <summary>The sights and noises that reached the character, newest last.</summary>
        public List<VisionEventReceipt> Seen { get; } = new();
        public List<NoiseEvent> Heard { get; } = new();

        public void VisionEvent(VisionEventReceipt vEvent) => Seen.Add(vEvent);

        public void NoiseEvent(NoiseEvent nEvent) => Heard.Add(nEvent);
    }
}

namespace Il2CppScheduleOne.NPCs.Relation
{
    /// <summary>How a character feels about the player, from 0 (hostile) to 5 (loyal).</summary>
    public class NPCRelationData : Il2CppSystem.Object
    {
        public const float MAX_DELTA = 5f;

        public float RelationDelta { get; set; } = 2f;
        public bool Unlocked { get; set; }
        public float NormalizedRelationDelta => RelationDelta / MAX_DELTA;

        public void ChangeRelationship(float deltaChange, bool network = true)
            => RelationDelta = Mathf.Clamp(RelationDelta + deltaChange, 0f, MAX_DELTA);

        public ERelationshipCategory Category => RelationshipCategory.GetCategory(RelationDelta);
    }

    public static class RelationshipCategory
    {
        public static ERelationshipCategory GetCategory(float delta) => delta switch
        {
            < 1f => ERelationshipCategory.Hostile,
            < 2f => ERelationshipCategory.Unfriendly,
            < 3f => ERelationshipCategory.Neutral,
            < 4f => ERelationshipCategory.Friendly,
            _ => ERelationshipCategory.Loyal,
        };
    }
}

namespace Il2CppScheduleOne.NPCs.Behaviour
{
    /// <summary>One thing a character can be doing; the highest-priority enabled one is active.</summary>
    public class Behaviour : MonoBehaviour
    {
        public string Name { get; set; } = "";
        public int Priority { get; set; }
        public bool Enabled { get; protected set; }
        public bool Active { get; protected set; }
        public NPC Npc { get; set; }

        public virtual void Enable() => Enabled = true;

        public virtual void Disable()
        {
            Enabled = false;
            Active = false;
        }

        public void Enable_Networked() => Enable();

        internal void SetActive(bool active) => Active = active;
    }

    /// <summary>A character's behaviours, and which one is running.</summary>
    public class NPCBehaviour : MonoBehaviour
    {
        private Il2CppSystem.Collections.Generic.List<Behaviour> _behaviourStack;
        private IntPtr _behaviourStackOwner;

        public Il2CppSystem.Collections.Generic.List<Behaviour> behaviourStack => Il2CppSystem.Collections.Generic.OwnedList.Own(this, ref _behaviourStack, ref _behaviourStackOwner);
        public RequestProductBehaviour RequestProductBehaviour { get; set; }
        public ConsumeProductBehaviour ConsumeProductBehaviour { get; set; }
        public CombatBehaviour CombatBehaviour { get; set; }

        public Behaviour activeBehaviour => behaviourStack.Where(b => b != null && b.Enabled).OrderByDescending(b => b.Priority).FirstOrDefault();

        internal static NPCBehaviour Build(NPC npc)
        {
            var go = new GameObject("Behaviour");
            go.transform.SetParent(npc.transform, false);
            var behaviour = go.AddComponent<NPCBehaviour>();
            behaviour.RequestProductBehaviour = behaviour.Add<RequestProductBehaviour>(npc, "Request product", 10);
            behaviour.ConsumeProductBehaviour = behaviour.Add<ConsumeProductBehaviour>(npc, "Consume product", 20);
            behaviour.CombatBehaviour = behaviour.Add<CombatBehaviour>(npc, "Combat", 30);
            return behaviour;
        }

        public T Add<T>(NPC npc, string name, int priority) where T : Behaviour
        {
            var added = gameObject.AddComponent<T>();
            added.Name = name;
            added.Priority = priority;
            added.Npc = npc;
            behaviourStack.Add(added);
            return added;
        }

        private void Update()
        {
            var active = activeBehaviour;
            foreach (var b in behaviourStack)
            {
                b?.SetActive(ReferenceEquals(b, active));
            }
        }
    }

    /// <summary>A customer walking up to the player to ask for a deal; once close enough, the dialogue opens.</summary>
    public class RequestProductBehaviour : Behaviour
    {
        public Il2CppScheduleOne.PlayerScripts.Player TargetPlayer { get; private set; }

        private void Update()
        {
            if (Enabled && CanStartDialogue())
            {
                if (Npc.DialogueHandler != null)
                {
                    Npc.DialogueHandler.IsDialogueInProgress = true;
                    Npc.DialogueHandler.With = TargetPlayer;
                }

                Npc.Movement?.Stop();
                Disable();
            }
        }

        public void AssignTarget(Il2CppScheduleOne.PlayerScripts.Player target) => TargetPlayer = target;

        /// <summary>Whether the customer may open the deal dialogue now: conscious, enabled, near its player.</summary>
        public bool CanStartDialogue()
            => Enabled && Npc != null && Npc.IsConscious && TargetPlayer != null
            && Vector3.Distance(Npc.transform.position, TargetPlayer.transform.position) < 3f;
    }

    /// <summary>
    /// A character using a product: the use routine plays, then the product's effects apply, and
    /// they wear off (ClearEffectsFromNPC) after the product's NPC effect duration.
    /// </summary>
    public class ConsumeProductBehaviour : Behaviour
    {
        private readonly List<(ProductItemInstance Product, float Until)> wearing = new();

        public ProductItemInstance ConsumedProduct { get; private set; }

        internal void Wear(ProductItemInstance product)
            => wearing.Add((product, Time.time + ((product.Definition as ProductDefinition)?.NPCEffectDuration ?? 180)));

        private void Update()
        {
            for (int i = wearing.Count - 1; i >= 0; i--)
            {
                if (Time.time >= wearing[i].Until)
                {
                    var product = wearing[i].Product;
                    wearing.RemoveAt(i);
                    if (Npc != null)
                    {
                        product.ClearEffectsFromNPC(Npc);
                    }
                }
            }
        }

        /// <summary>Starts using the product, unless one is already being used.</summary>
        public void SendProduct(ProductItemInstance product)
        {
            if (product == null || ConsumedProduct != null)
            {
                return;
            }

            ConsumedProduct = product;
            Enable();
            var closure = new __c__DisplayClass0_0 { product = product, __4__this = this };
            StartCoroutine(new __c__DisplayClass0_0._ConsumeRoutine_d__0 { __4__this = closure });
        }

        internal void Finish()
        {
            ConsumedProduct = null;
            Disable();
        }

        /// <summary>The captured state of a use (as the compiler generates it, named as the interop shows it).</summary>
        public sealed class __c__DisplayClass0_0 : Il2CppSystem.Object
        {
            public ProductItemInstance product { get; set; }
            public ConsumeProductBehaviour __4__this { get; set; }

            /// <summary>
            /// The use routine. State 0 picks the animation from the product's first drug type
            /// (eating for shrooms, snorting for cocaine, smoking otherwise) and puts the item in the
            /// hand; state 1 waits a second; state 2 applies the effects and empties the hand.
            /// </summary>
            public sealed class _ConsumeRoutine_d__0 : Il2CppSystem.Object, System.Collections.IEnumerator
            {
                private float until;

                public int __1__state { get; set; }
                public __c__DisplayClass0_0 __4__this { get; set; }
                public object Current { get; private set; }

                public bool MoveNext()
                {
                    var use = __4__this;
                    var behaviour = use.__4__this;
                    var npc = behaviour.Npc;
                    switch (__1__state)
                    {
                        case 0:
                            var definition = use.product.Definition as ProductDefinition;
                            var type = definition?.DrugTypes?.Count > 0 ? definition.DrugTypes[0].DrugType : EDrugType.Marijuana;
                            behaviour.Animation = type switch
                            {
                                EDrugType.Shrooms => "Eat",
                                EDrugType.Cocaine => "Snort",
                                _ => "Smoke",
                            };
                            if (npc?.Avatar != null)
                            {
                                var held = new GameObject("Held " + use.product.Name);
                                held.transform.SetParent(npc.Avatar.RightHand ?? npc.Avatar.transform, false);
                                held.AddComponent<MeshRenderer>();
                                npc.Avatar.SetEquippable(held.AddComponent<Il2CppScheduleOne.AvatarFramework.AvatarEquippable>());
                            }

                            until = Time.time + 1f;
                            __1__state = 1;
                            return true;
                        case 1:
                            if (Time.time < until)
                            {
                                return true;
                            }

                            __1__state = 2;
                            goto case 2;
                        case 2:
                            if (npc != null)
                            {
                                use.product.ApplyEffectsToNPC(npc);
                                behaviour.Wear(use.product);
                                if (npc.Avatar?.CurrentEquippable != null)
                                {
                                    Object.Destroy(npc.Avatar.CurrentEquippable.gameObject);
                                    npc.Avatar.SetEquippable(null);
                                }
                            }

                            behaviour.Finish();
                            __1__state = -1;
                            return false;
                        default:
                            return false;
                    }
                }

                public void Reset() => throw new NotSupportedException();
            }
        }

        /// <summary>The use animation last chosen (Eat, Snort or Smoke).</summary>
        public string Animation { get; internal set; }
    }

    /// <summary>An employee carrying items along a route.</summary>
    public class MoveItemBehaviour : Behaviour
    {
        public TransitRoute Route { get; private set; }
        public ItemInstance Item { get; private set; }
        public int MaxMoveAmount { get; private set; }

        public void Initialize(TransitRoute route, ItemInstance _itemToRetrieveTemplate, int _maxMoveAmount = -1, bool _skipPickup = false)
        {
            Route = route;
            Item = _itemToRetrieveTemplate;
            MaxMoveAmount = _maxMoveAmount;
        }

        /// <summary>Whether the route's destination has room for the item.</summary>
        public bool IsTransitRouteValid(TransitRoute route, string itemID)
        {
            if (route?.Source == null || route.Destination == null)
            {
                return false;
            }

            var item = route.Source.OutputSlots.Select(s => s.ItemInstance).FirstOrDefault(i => i != null && i.ID == itemID);
            return item != null && route.Destination.InputSlots.Any(s => s.GetCapacityForItem(item) > 0);
        }

        /// <summary>While enabled, carries the item along the route (up to the amount; -1 is all the
        /// destination takes) in one go, then stops.</summary>
        private void Update()
        {
            if (!Enabled || Route?.Source == null || Route.Destination == null || Item == null)
            {
                return;
            }

            int left = MaxMoveAmount < 0 ? int.MaxValue : MaxMoveAmount;
            foreach (var from in Route.Source.OutputSlots.Where(s => s.ItemInstance != null && s.ItemInstance.CanStackWith(Item)))
            {
                foreach (var to in Route.Destination.InputSlots)
                {
                    int take = Math.Min(left, Math.Min(from.Quantity, to.GetCapacityForItem(from.ItemInstance)));
                    if (take > 0)
                    {
                        to.AddItem(from.ItemInstance.GetCopy(take));
                        from.ChangeQuantity(-take);
                        left -= take;
                    }
                }
            }

            Disable();
        }
    }
}

namespace Il2CppScheduleOne.Combat
{
    /// <summary>A character fighting a target: it goes up to the target player and hits them once a
    /// second within reach, and gives up once they're down or have got away.</summary>
    public class CombatBehaviour : Il2CppScheduleOne.NPCs.Behaviour.Behaviour
    {
        private const float Reach = 1.5f;
        private const float GiveUpRange = 15f;
        private const float PunchDamage = 10f;
        private float nextHit;

        public NetworkObject Target { get; private set; }

        public void SetTargetAndEnable_Server(NetworkObject target)
        {
            Target = target;
            Enable();
        }

        private void Update()
        {
            var player = Active && Npc != null && Target != null ? Target.GetComponent<Il2CppScheduleOne.PlayerScripts.Player>() : null;
            if (player == null)
            {
                return;
            }

            float distance = Vector3.Distance(Npc.transform.position, player.transform.position);
            if (player.Health == null || !player.Health.IsAlive || distance > GiveUpRange)
            {
                Npc.Movement?.Stop();
                Disable();
            }
            else if (distance > Reach)
            {
                Npc.Movement?.SetDestination(player.transform.position);
            }
            else if (Time.time >= nextHit)
            {
                Npc.Movement?.Stop();
                nextHit = Time.time + 1f;
                player.Health.TakeDamage(PunchDamage);
            }
        }
    }
}

namespace Il2CppScheduleOne.NPCs.Schedules
{
    /// <summary>One entry of a character's day plan.</summary>
    public class NPCAction : MonoBehaviour
    {
        public int consecutivePathingFailures { get; set; }
        public NPC npc { get; set; }
    }

    /// <summary>Spends the scheduled hours inside a building.</summary>
    public class NPCEvent_StayInBuilding : NPCAction
    {
        public NPCEnterableBuilding Building { get; set; }

        /// <summary>Where the character walks to go in: the building's nearest door's access point.</summary>
        public Transform GetEntryPoint()
            => npc == null || Building == null ? null : Building.GetClosestDoor(npc.transform.position, true)?.AccessPoint;

        /// <summary>Puts the character in the building.</summary>
        public void PlayEnterAnimation()
        {
            if (npc != null)
            {
                npc.CurrentBuilding = Building;
            }
        }
    }

    public class NPCScheduleManager : MonoBehaviour
    {
        public NPCAction ActiveAction { get; set; }
    }
}

namespace Il2CppScheduleOne.Vision
{
    public enum EVisualState
    {
        Visible = 0,
        Suspicious = 1,
        DrugDealing = 2,
        Vandalizing = 3,
        PettyCrime = 4,
        Wanted = 5,
    }

    /// <summary>What a character saw: whom, and in which state.</summary>
    public class VisionEventReceipt : Il2CppSystem.Object
    {
        public NetworkObject Target { get; set; }
        public EVisualState State { get; set; }
    }
}

namespace Il2CppScheduleOne.Noise
{
    public enum ENoiseType
    {
        Generic = 0,
        Footstep = 1,
        Gunshot = 2,
        Explosion = 3,
    }

    public class NoiseEvent : Il2CppSystem.Object
    {
        public Vector3 origin { get; set; }
        public float range { get; set; }
        public ENoiseType type { get; set; }
    }
}

namespace Il2CppScheduleOne.VoiceOver
{
    public enum EVOLineType
    {
        Greeting = 0,
        Question = 1,
        Thanks = 2,
        Cough = 3,
        Tired = 4,
        Hurt = 5,
        Angry = 6,
    }

    /// <summary>A character's voice: the lines it said, newest last.</summary>
    public class VOEmitter : MonoBehaviour
    {
        public List<(EVOLineType Line, float Volume)> Played { get; } = new();

        public void Play(EVOLineType lineType, float volumeScale = 1f) => Played.Add((lineType, volumeScale));
    }
}

namespace Il2CppScheduleOne.Dialogue
{
    /// <summary>A character's conversations with the player; one a player started ends when they walk out of talking range.</summary>
    public class DialogueHandler : MonoBehaviour
    {
        private const float TalkRange = 5f;

        public bool IsDialogueInProgress { get; set; }

        /// <summary>Not the game's: the player the conversation is with, if a player is in it.</summary>
        internal Il2CppScheduleOne.PlayerScripts.Player With { get; set; }

        private void Update()
        {
            if (IsDialogueInProgress && With != null && Vector3.Distance(transform.position, With.transform.position) > TalkRange)
            {
                IsDialogueInProgress = false;
                With = null;
            }
        }
    }
}
