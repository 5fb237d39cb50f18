// Stand-in for S1API.Properties and S1API.Properties.Interfaces: product effects, the game's own by name and new ones a mod builds and registers with the game.
using S1API.Products;
using S1API.Properties.Interfaces;
using UnityEngine;
using GameProperty = Il2CppScheduleOne.Effects.Effect;

namespace S1API.Properties.Interfaces
{
    /// <summary>A product effect: a view of one of the game's effects.</summary>
    public abstract class PropertyBase
    {
        private protected PropertyBase(GameProperty native)
        {
            Native = native;
        }

        internal GameProperty Native { get; }
    }
}

namespace S1API.Properties
{
    /// <summary>An effect of the game's own.</summary>
    internal sealed class GameEffect : PropertyBase
    {
        internal GameEffect(GameProperty native)
            : base(native)
        {
        }
    }

    /// <summary>The game's own effects, looked up by id in the game's property list.</summary>
    public static class Property
    {
        public static PropertyBase Sedating => Find("sedating");

        public static PropertyBase Calming => Find("calming");

        public static PropertyBase Euphoric => Find("euphoric");

        public static PropertyBase Foggy => Find("foggy");

        private static PropertyBase Find(string id)
        {
            var all = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Product.PropertyUtility>.Instance?.AllProperties;
            for (var i = 0; all != null && i < all.Count; i++)
            {
                if (all[i] != null && all[i].ID == id)
                {
                    return new GameEffect(all[i]);
                }
            }

            throw new InvalidOperationException($"The game has no effect \"{id}\".");
        }
    }

    /// <summary>An effect a mod made and registered with the game.</summary>
    public sealed class CustomEffect : PropertyBase
    {
        internal CustomEffect(GameProperty native)
            : base(native)
        {
        }
    }

    /// <summary>Makes new effects.</summary>
    public static class EffectCreator
    {
        private static readonly List<GameProperty> made = new();

        public static EffectBuilder CreateBuilder() => new();

        /// <summary>Adds every effect made so far to the game's property list where it is missing (a new world has a new list).</summary>
        internal static void RegisterAll()
        {
            foreach (var effect in made)
            {
                Register(effect);
            }
        }

        internal static void Add(GameProperty effect)
        {
            made.Add(effect);
            Register(effect);
        }

        private static void Register(GameProperty effect)
        {
            var all = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Product.PropertyUtility>.Instance?.AllProperties;
            if (all == null)
            {
                return;
            }

            for (var i = 0; i < all.Count; i++)
            {
                if (all[i] != null && all[i].ID == effect.ID)
                {
                    return;
                }
            }

            all.Add(effect);
        }
    }

    /// <summary>Sets a new effect up; Build registers it with the game.</summary>
    public sealed class EffectBuilder
    {
        private readonly GameProperty effect = ScriptableObject.CreateInstance<GameProperty>();

        internal EffectBuilder()
        {
        }

        public EffectBuilder WithBasicInfo(string id, string name, string description)
        {
            effect.ID = id;
            effect.Name = name;
            effect.Description = description;
            return this;
        }

        /// <summary>The effect's tier, 1 (mild) to 5 (strong).</summary>
        public EffectBuilder WithTier(int tier)
        {
            effect.Tier = tier;
            return this;
        }

        /// <summary>How much the effect adds to a product's addictiveness, 0 to 1.</summary>
        public EffectBuilder WithAddictiveness(float addictiveness)
        {
            effect.Addictiveness = Mathf.Clamp01(addictiveness);
            return this;
        }

        /// <summary>
        /// What the effect does to a product's value: a flat change, a multiplier, and a share of the
        /// base value added (the game's effects here have no such share, so it is kept with the builder).
        /// </summary>
        public EffectBuilder WithValue(int valueChange, float valueMultiplier, float addBaseValueMultiple)
        {
            effect.ValueChange = valueChange;
            effect.ValueMultiplier = valueMultiplier;
            AddBaseValueMultiple = addBaseValueMultiple;
            return this;
        }

        /// <summary>The colour the effect gives a product (kept with the builder), and the colour its label is shown in.</summary>
        public EffectBuilder WithColors(Color productColor, Color labelColor)
        {
            ProductColor = productColor;
            effect.LabelColor = labelColor;
            return this;
        }

        /// <summary>The drug categories the effect can appear on (kept with the builder: the game's effects here don't list them).</summary>
        public EffectBuilder ForDrugs(params DrugType[] drugs)
        {
            Drugs = drugs ?? Array.Empty<DrugType>();
            return this;
        }

        internal float AddBaseValueMultiple { get; private set; }

        internal Color ProductColor { get; private set; } = Color.white;

        internal DrugType[] Drugs { get; private set; } = Array.Empty<DrugType>();

        public CustomEffect Build()
        {
            if (string.IsNullOrEmpty(effect.ID))
            {
                throw new InvalidOperationException("An effect needs WithBasicInfo before Build.");
            }

            effect.name = effect.ID;
            EffectCreator.Add(effect);
            return new CustomEffect(effect);
        }
    }
}
