// Stand-in for S1API.Entities' NPC dialogue: containers of nodes and choices a mod builds, shown by the game's dialogue handler when the player talks to the NPC.
using S1API.Internal;

namespace S1API.Entities
{
    /// <summary>
    /// An NPC's conversations. A container is a set of nodes, each a line with the choices the player
    /// may answer with; the container used on interact opens at its first node when the player talks
    /// to the NPC, and a chosen choice runs the callbacks registered for its label.
    /// </summary>
    public sealed class NPCDialogue
    {
        private readonly NPC npc;
        private readonly Dictionary<string, DialogueContainer> containers = new(StringComparer.Ordinal);
        private readonly Dictionary<string, List<Action>> choiceCallbacks = new(StringComparer.Ordinal);

        internal NPCDialogue(NPC npc)
        {
            this.npc = npc;
        }

        /// <summary>Whether the player is talking to the NPC right now.</summary>
        public bool IsDialogueInProgress => Dialogues.InProgress(npc.Native);

        /// <summary>The container the NPC opens when the player interacts; null for the game's own talk.</summary>
        internal DialogueContainer OnInteract { get; private set; }

        /// <summary>Builds a container and registers it under <paramref name="name"/>, replacing one of the same name.</summary>
        public void BuildAndRegisterContainer(string name, Action<DialogueContainerBuilder> build)
        {
            var builder = new DialogueContainerBuilder(name);
            build?.Invoke(builder);
            var container = builder.Build();
            containers[name] = container;
            if (OnInteract != null && OnInteract.Name == name)
            {
                OnInteract = container;
            }
        }

        /// <summary>Runs <paramref name="callback"/> whenever the player picks the choice labelled <paramref name="choiceLabel"/>.</summary>
        public void OnChoiceSelected(string choiceLabel, Action callback)
        {
            if (!choiceCallbacks.TryGetValue(choiceLabel, out var list))
            {
                choiceCallbacks[choiceLabel] = list = new List<Action>();
            }

            list.Add(callback);
        }

        /// <summary>Makes the container registered as <paramref name="containerName"/> the one the NPC opens on interact.</summary>
        public void UseContainerOnInteract(string containerName)
        {
            if (!containers.TryGetValue(containerName, out var container))
            {
                throw new InvalidOperationException($"No dialogue container \"{containerName}\" is registered for {npc.ID}.");
            }

            OnInteract = container;
            Dialogues.UseOnInteract(npc.Native, this);
        }

        /// <summary>The player picked a choice: its callbacks run in the order they were registered.</summary>
        internal void Choose(string choiceLabel)
        {
            if (!choiceCallbacks.TryGetValue(choiceLabel, out var list))
            {
                return;
            }

            foreach (var callback in list.ToArray())
            {
                callback?.Invoke();
            }
        }
    }

    /// <summary>A built container: its nodes in the order they were added.</summary>
    internal sealed class DialogueContainer
    {
        public DialogueContainer(string name, IReadOnlyList<DialogueNode> nodes)
        {
            Name = name;
            Nodes = nodes;
        }

        public string Name { get; }

        public IReadOnlyList<DialogueNode> Nodes { get; }

        public DialogueNode Entry => Nodes.Count > 0 ? Nodes[0] : null;
    }

    /// <summary>One line of a container and the choices that answer it.</summary>
    internal sealed class DialogueNode
    {
        public DialogueNode(string label, string text, IReadOnlyList<(string Label, string Text)> choices)
        {
            Label = label;
            Text = text;
            Choices = choices;
        }

        public string Label { get; }

        public string Text { get; }

        public IReadOnlyList<(string Label, string Text)> Choices { get; }
    }

    /// <summary>Adds the nodes of a container.</summary>
    public sealed class DialogueContainerBuilder
    {
        private readonly string name;
        private readonly List<DialogueNode> nodes = new();

        internal DialogueContainerBuilder(string name)
        {
            this.name = name;
        }

        /// <summary>A node labelled <paramref name="label"/> saying <paramref name="text"/>, with the choices <paramref name="choices"/> adds.</summary>
        public DialogueContainerBuilder AddNode(string label, string text, Action<DialogueChoiceListBuilder> choices = null)
        {
            var list = new DialogueChoiceListBuilder();
            choices?.Invoke(list);
            nodes.Add(new DialogueNode(label, text, list.Choices));
            return this;
        }

        internal DialogueContainer Build() => new(name, nodes.ToArray());
    }

    /// <summary>The choices of one node.</summary>
    public sealed class DialogueChoiceListBuilder
    {
        internal List<(string Label, string Text)> Choices { get; } = new();

        /// <summary>A choice labelled <paramref name="label"/> that reads <paramref name="text"/>.</summary>
        public DialogueChoiceListBuilder Add(string label, string text)
        {
            Choices.Add((label, text));
            return this;
        }
    }
}
